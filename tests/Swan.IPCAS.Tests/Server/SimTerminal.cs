/*
 * Acts as a terminal on the loopback network. Each instance binds its own UDP socket on
 * 127.0.0.lastByte, carries a random 12-byte SN and a model number, and exchanges HPBCP frames
 * with the server's command endpoint. Send puts IdAddress into every frame, so EnumerateAsync
 * should run first to obtain it. LinkAsync then adds a heartbeat so the server treats the terminal
 * as connected. Replies are picked out by ReceiveAsync with a predicate from Is or IsEnumResult.
 */
using System.Net;
using System.Net.Sockets;
using Swan.IPCAS.Command;

namespace Swan.IPCAS.Tests.Server;

/// <summary>
/// 模拟终端：绑定 127.0.0.x 的 UDP 端口，向服务器发送真实的 HPBCP 帧并读取回复
/// </summary>
public sealed class SimTerminal : IDisposable
{
    private readonly IPEndPoint server;
    public UdpClient Udp { get; }
    public IPEndPoint EndPoint => (IPEndPoint)Udp.Client.LocalEndPoint!;
    public byte[] SN { get; }
    public int IdAddress { get; private set; }

    public SimTerminal(ServerFixture fixture, int lastByte, int model = 1010)
    {
        server = fixture.CommandEndPoint;
        // Port 0 lets the operating system choose; every 127.0.0.x address is loopback, so
        // terminals made with different lastByte values send from distinct source addresses.
        Udp = new UdpClient(new IPEndPoint(IPAddress.Parse($"127.0.0.{lastByte}"), 0));
        // Twelve bytes of a new GUID fill the 12-byte SN field that EnumerateAsync sends.
        SN = Guid.NewGuid().ToByteArray()[..12];
        Model = model;
    }

    public int Model { get; }

    public void Send(byte[] frame) => Udp.Send(frame, frame.Length, server);

    /// <summary>
    /// 终端发往主机的帧
    /// </summary>
    public void Send(byte commandType, params byte[] data) => Send(CommandHandler.BuildHPBCP(HeadType.TermToHost, 0, IdAddress, commandType, data));

    /// <summary>
    /// 读取帧，直到某帧满足条件；超时返回 null
    /// </summary>
    public async Task<byte[]?> ReceiveAsync(Func<byte[], bool> match, int timeoutMs = 5000)
    {
        // Cancellation aborts the pending receive once timeoutMs passes, so a silent server yields
        // null instead of a hang.
        using var cts = new CancellationTokenSource(timeoutMs);
        try
        {
            while (true)
            {
                UdpReceiveResult result = await Udp.ReceiveAsync(cts.Token);
                // Datagrams that do not match are consumed and discarded, so a later call never
                // sees them.
                if (match(result.Buffer)) return result.Buffer;
            }
        }
        catch (OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>
    /// 读取一段时间内收到的全部数据报
    /// </summary>
    public async Task<List<byte[]>> CollectAsync(int ms)
    {
        var list = new List<byte[]>();
        // The predicate records every datagram and never matches, so reading runs until the
        // timeout and the null result is ignored.
        await ReceiveAsync(b => { list.Add(b); return false; }, ms);
        return list;
    }

    /// <summary>
    /// 回复枚举：角色、功能、音量、12 字节 SN、型号、版本；返回服务器分配的编号
    /// </summary>
    public async Task<int> EnumerateAsync(byte volume = 50)
    {
        // Payload: SelfEnum subcommand, role 1, function 0 and the volume, followed by the SN, the
        // model as two bytes and four version bytes 1, 0, 0, 0.
        var data = new List<byte> { ConfigType.SelfEnum, 1, 0, volume };
        data.AddRange(SN);
        data.AddRange(CommandHandler.Convert2bit(Model));
        data.AddRange(new byte[] { 1, 0, 0, 0 });
        // Before the first enumeration, IdAddress is still 0 in this frame.
        Send(CommandType.Config, data.ToArray());
        byte[]? reply = await ReceiveAsync(IsEnumResult);
        if (reply == null) throw new TimeoutException("no enumeration result");
        // The assigned number is the two data bytes after the EnumResult subcommand, decoded by
        // Convert2bitBack.
        IdAddress = CommandHandler.Convert2bitBack(CommandHandler.GetData(reply)[1..3]);
        return IdAddress;
    }

    /// <summary>
    /// 枚举（尚无编号时）并发心跳：终端进入连接池，积压的命令随心跳下发
    /// </summary>
    public async Task<SimTerminal> LinkAsync()
    {
        // Skips enumeration once an IdAddress has been obtained.
        if (IdAddress == 0) await EnumerateAsync();
        // The heartbeat carries a single 0 byte, and any frame of the same command type counts as
        // its answer.
        Send(CommandType.HeartbeatPacketControl, 0);
        if (await ReceiveAsync(Is(CommandType.HeartbeatPacketControl)) == null) throw new TimeoutException("no heartbeat answer");
        return this;
    }

    /// <summary>
    /// 命令类型（及子命令）相符的 HPBCP 帧
    /// </summary>
    public static Func<byte[], bool> Is(byte commandType, byte? sub = null) => b => CommandHandler.IsHPBCP(b) && CommandHandler.GetCommandType(b) == commandType
        && (sub == null || CommandHandler.GetDataLen(b) > 0 && CommandHandler.GetData(b)[0] == sub);

    /// <summary>
    /// Matches the Config frame with EnumResult as its first data byte, which is the reply
    /// EnumerateAsync waits for.
    /// </summary>
    public static bool IsEnumResult(byte[] b) => CommandHandler.IsHPBCP(b) && CommandHandler.GetCommandType(b) == CommandType.Config
        && CommandHandler.GetData(b)[0] == ConfigType.EnumResult;

    public void Dispose() => Udp.Dispose();
}

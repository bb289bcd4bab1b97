/*
 * Checks what the server does at startup. The database file appears in the fixture's folder, and
 * both the UDP and the TCP command listeners answer an enumeration frame. The user RPC service
 * accepts a login and demands a bearer token on other calls.
 */
using System.Net.Sockets;
using Grpc.Core;
using Swan.IPCAS.Command;
using Swan.IPCAS.Protobuf;
using Xunit;

namespace Swan.IPCAS.Tests.Server;

/// <summary>
/// 程序的启动：数据库、UDP/TCP 监听、登录与令牌
/// </summary>
[Collection("Server")]
public class StartTests(ServerFixture server)
{
    [Fact]
    public async Task Start_CreatesDatabase_AndUdpListenerAnswersEnumeration()
    {
        // The file is created in the working directory that the fixture pointed at Folder.
        Assert.True(File.Exists(Path.Combine(server.Folder.FullName, "database.db")));
        using var term = new SimTerminal(server, 2);
        int id = await term.EnumerateAsync();
        Assert.True(id > 0);
    }

    [Fact]
    public async Task TcpListener_AnswersEnumerationFrame()
    {
        // 枚举回复经 UDP 发回发送方的地址与端口：TCP 连接与模拟终端共用 127.0.0.3 上的同一端口
        using var term = new SimTerminal(server, 3);
        // TCP and UDP port numbers are separate spaces, so the TCP client can bind the exact
        // endpoint the terminal's UDP socket holds.
        using var tcp = new TcpClient(term.EndPoint);
        await tcp.ConnectAsync(server.CommandEndPoint);
        var data = new List<byte> { ConfigType.SelfEnum, 1, 0, 50 };
        data.AddRange(term.SN);
        data.AddRange(CommandHandler.Convert2bit(term.Model));
        data.AddRange(new byte[] { 1, 0, 0, 0 });
        // The address field is 0 because this terminal has not been enumerated.
        await tcp.GetStream().WriteAsync(CommandHandler.BuildHPBCP(HeadType.TermToHost, 0, 0, CommandType.Config, data.ToArray()));
        Assert.NotNull(await term.ReceiveAsync(SimTerminal.IsEnumResult));
    }

    [Fact]
    public async Task Login_AcceptsAdmin_RefusesWrongPassword_AndCallsNeedAToken()
    {
        var users = new UserRpc.UserRpcClient(server.Channel);
        LoginReply ok = await users.LoginAsync(new LoginRequest { UserName = "admin", Password = "admin" });
        Assert.True(ok.IsSuccess);
        // A fresh database reports test mode at login.
        Assert.True(ok.IsTestMode);
        LoginReply wrong = await users.LoginAsync(new LoginRequest { UserName = "admin", Password = "nope" });
        Assert.False(wrong.IsSuccess);

        // Without metadata the call fails with Unauthenticated; ResponseAsync is awaited because
        // AllUserAsync returns a call object rather than a task.
        var ex = await Assert.ThrowsAsync<RpcException>(() => users.AllUserAsync(new GetRequest()).ResponseAsync);
        Assert.Equal(StatusCode.Unauthenticated, ex.StatusCode);
        AllUserReply all = await users.AllUserAsync(new GetRequest(), await server.LoginAsync());
        Assert.NotEmpty(all.Users);
    }
}

/*
 * Assembles configuration-protocol frames. Each public method puts a ConfigType sub-command first
 * in the data and goes through Build, which fixes the command type to Config. Build takes the
 * target before the source, while some public methods take (sourceId, targetId) and others
 * (targetId, sourceId), so callers must follow each signature. EQConfigCmd writes frequency before
 * gain even though its parameters list the gain first. Every numeric argument is narrowed to a
 * byte or to two big-endian bytes.
 */
using static Swan.IPCAS.Command.CommandHandler;

namespace Swan.IPCAS.Command;

/// <summary>
/// 配置协议（<see cref="CommandType.Config"/>）指令
/// </summary>
public static class ConfigBuilder
{
    /// <summary>
    /// EQ 场景，值即配置子命令
    /// </summary>
    public enum EQ : byte
    {
        /// <summary>
        /// Each EQ value equals its ConfigType byte, so (byte)eq is written directly as the
        /// sub-command.
        /// </summary>
        EQ1 = ConfigType.EQ1,
        EQ2 = ConfigType.EQ2,
        EQ3 = ConfigType.EQ3,
        EQ4 = ConfigType.EQ4,
        EQ5 = ConfigType.EQ5,
    }

    /// <summary>
    /// params lets single-byte sub-commands be passed without building an array.
    /// </summary>
    private static byte[] Build(byte[] headType, int targetId, int sourceId, params byte[] data) =>
        BuildHPBCP(headType, targetId, sourceId, CommandType.Config, data);

    /// <summary>
    /// 自枚举，port 为服务端口（0 为仅扫描）
    /// </summary>
    public static byte[] EnumCmd(byte[] headType, int sourceId, int targetId, int port) =>
        Build(headType, targetId, sourceId, [ConfigType.SelfEnum, .. Convert2bit(port)]);

    /// <summary>
    /// 检查（终端重置）
    /// </summary>
    public static byte[] CheckCmd(byte[] headType, int sourceId, int targetId) =>
        Build(headType, targetId, sourceId, ConfigType.CheckResponse);

    /// <summary>
    /// Power commands always use the host-to-terminal head.
    /// </summary>
    public static byte[] PowerOnCmd(int targetId, int sourceId) => Build(HeadType.HostToTerm, targetId, sourceId, ConfigType.PowerOn);

    public static byte[] PowerOffCmd(int targetId, int sourceId) => Build(HeadType.HostToTerm, targetId, sourceId, ConfigType.PowerOff);

    /// <summary>
    /// 设置音量 0-255，sourceId 为命令ID
    /// </summary>
    public static byte[] VolConfCmd(byte[] headType, int volume, int sourceId = 0, int targetId = 0xFFFF) =>
        Build(headType, targetId, sourceId, ConfigType.VolConfig, (byte)volume);

    /// <summary>
    /// 设置EQ：场景 频段 增益(0-24) 带宽
    /// </summary>
    public static byte[] EQConfigCmd(byte[] headType, EQ eq, int value, int frequency, int bandwidth, int sourceId, int targetId) =>
        Build(headType, targetId, sourceId, (byte)eq, (byte)frequency, (byte)value, (byte)bandwidth);

    /// <summary>
    /// 设置对讲目标，targetId 为终端ID，sourceId 为命令ID
    /// </summary>
    public static byte[] Intercom(byte[] headType, int targetId, int sourceId, List<TargetInfo> targets)
    {
        // The count is narrowed to a byte. Each target adds 9 bytes, so two targets give 2 + 18 =
        // 20 data bytes.
        var data = new List<byte> { ConfigType.Intercom, (byte)targets.Count };
        foreach (var target in targets)
        {
            // A terminal is coded as 0 and anything else as 1.
            data.Add((byte)(target.isterm ? 0 : 1));
            data.AddRange(Convert2bit(target.Id));
            // MapToIPv4 gives 4 bytes even for an IPv4-mapped IPv6 address.
            data.AddRange(target.IPEndPoint.Address.MapToIPv4().GetAddressBytes());
            data.AddRange(Convert2bit(target.IPEndPoint.Port));
        }
        return Build(headType, targetId, sourceId, data.ToArray());
    }

    public static byte[] TermVersionCmd(byte[] headType, int targetId, int sourceId) => Build(headType, targetId, sourceId, ConfigType.TermVersion);

    /// <summary>
    /// Width and height are two big-endian bytes each.
    /// </summary>
    public static byte[] SetImageStart(byte[] headType, int targetId, int sourceId, int width, int height) =>
        Build(headType, targetId, sourceId, [ConfigType.ImageStart, .. Convert2bit(width), .. Convert2bit(height)]);

    /// <summary>
    /// The frame number comes before the raw image chunk, which is copied as-is.
    /// </summary>
    public static byte[] SetImageData(byte[] headType, int targetId, int sourceId, int frame, byte[] data) =>
        Build(headType, targetId, sourceId, [ConfigType.ImageData, .. Convert2bit(frame), .. data]);

    public static byte[] SetImageEnd(byte[] headType, int targetId, int sourceId) => Build(headType, targetId, sourceId, ConfigType.ImageEnd);
}

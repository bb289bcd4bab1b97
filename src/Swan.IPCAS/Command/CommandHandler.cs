/*
 * Builds and parses HPBCP frames at fixed offsets. BuildHPBCP writes header, data and checksum.
 * IsHPBCP checks a received buffer. The Get* accessors read fields by position without checking
 * the length, so they assume a frame that has already passed IsHPBCP.
 */
namespace Swan.IPCAS.Command;

/// <summary>
/// HPBCP 帧的组帧与解析。
/// 帧格式：帧头(2) 目标ID(2) 源ID(2) 命令类型(1) 数据长度(2) 数据(n) 校验和(1)，多字节数均为大端，
/// 校验和为其前所有字节之和的低8位。
/// </summary>
public static class CommandHandler
{
    /// <summary>
    /// 2 + 2 + 2 + 1 + 2 = 9 header bytes; a frame is header, data and one checksum byte.
    /// </summary>
    private const int HeadLen = 9;

    /// <summary>
    /// 组帧
    /// </summary>
    public static byte[] BuildHPBCP(byte[] headType, int targetId, int sourceId, byte commandType, byte[] data)
    {
        var message = new byte[HeadLen + data.Length + 1];
        headType.CopyTo(message, 0);
        Convert2bit(targetId).CopyTo(message, 2);
        Convert2bit(sourceId).CopyTo(message, 4);
        message[6] = commandType;
        // The data length is stored in two bytes, so only its low 16 bits are kept.
        Convert2bit(data.Length).CopyTo(message, 7);
        data.CopyTo(message, HeadLen);
        // Sums every byte except the checksum slot itself. For AA 66 FF FF 00 00 0B 00 01 01 the
        // sum is 795, and 795 mod 256 = 0x1B.
        message[^1] = CheckSum(message, message.Length - 1);
        return message;
    }

    /// <summary>
    /// 是否为完整的HPBCP帧：帧头已知、长度相符、校验正确
    /// </summary>
    public static bool IsHPBCP(byte[]? message)
    {
        // 10 bytes is the smallest valid frame: header plus checksum with no data.
        if (message == null || message.Length < HeadLen + 1) return false;
        if (!HeadType.IsHeadType(message)) return false;
        // The buffer must match the declared length exactly, so a frame with trailing bytes or two
        // frames joined together are rejected.
        if (message.Length != HeadLen + GetDataLen(message) + 1) return false;
        return message[^1] == CheckSum(message, message.Length - 1);
    }

    private static byte CheckSum(byte[] message, int count)
    {
        int sum = 0;
        for (int i = 0; i < count; i++) sum += message[i];
        return (byte)sum;
    }

    public static byte[] GetHeadType(byte[] message) => message[0..2];

    public static byte[] GetTarget(byte[] message) => message[2..4];

    public static int GetTargetId(byte[] message) => Convert2bitBack(GetTarget(message));

    public static byte[] GetSources(byte[] message) => message[4..6];

    public static int GetSourcesId(byte[] message) => Convert2bitBack(GetSources(message));

    public static byte GetCommandType(byte[] message) => message[6];

    public static int GetDataLen(byte[] message) => Convert2bitBack(message[7..9]);

    public static byte[] GetData(byte[] message) => message[HeadLen..(HeadLen + GetDataLen(message))];

    /// <summary>
    /// int 转 2 字节（大端）
    /// </summary>
    public static byte[] Convert2bit(int value) => new[] { (byte)(value >> 8), (byte)value };

    /// <summary>
    /// Reads the first two bytes as an unsigned value from 0 to 65535.
    /// </summary>
    public static int Convert2bitBack(byte[] bytes) => bytes[0] * 256 + bytes[1];

    /// <summary>
    /// int 转 4 字节（大端）
    /// </summary>
    public static byte[] Convert4bit(int value) => new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };

    /// <summary>
    /// A first byte of 0x80 or more gives a negative int.
    /// </summary>
    public static int Convert4bitBack(byte[] bytes) => (bytes[0] << 24) | (bytes[1] << 16) | (bytes[2] << 8) | bytes[3];
}

/// <summary>
/// 收到指令的事件参数
/// </summary>
public class CommandReciveEventArgs : EventArgs
{
    public byte[] message;

    public CommandReciveEventArgs(byte[] message)
    {
        this.message = message;
    }
}

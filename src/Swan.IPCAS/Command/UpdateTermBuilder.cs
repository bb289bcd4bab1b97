/*
 * Builds terminal upgrade frames, all sent to 0xFFFF. A caller sends Start with the total length,
 * then repeats UpdateTermData until it returns an empty array, then sends End.
 */
namespace Swan.IPCAS.Command;

/// <summary>
/// 终端升级：0x01 开始 总长度(4)；0x02 数据 包号(2) 内容；0x03 结束 包号(2)（最后数据包号+1）
/// </summary>
public static class UpdateTermBuilder
{
    private static byte[] Build(int sourceId, byte[] data) =>
        CommandHandler.BuildHPBCP(HeadType.HostToTerm, 0xFFFF, sourceId, CommandType.UpdateTerm, data);

    public static byte[] Start(int dataLen, int sourceId) => Build(sourceId, [0x01, .. CommandHandler.Convert4bit(dataLen)]);

    /// <summary>
    /// 从 offset 取至多 size 字节组成数据包并后移 offset，数据取完返回空数组
    /// </summary>
    public static byte[] UpdateTermData(int frame, ref int offset, byte[] data, int size)
    {
        if (offset >= data.Length) return [];
        // For 1000 bytes with size 256, successive calls send 256, 256, 256 and 232 bytes, and the
        // fifth call returns an empty array.
        int len = Math.Min(size, data.Length - offset);
        // Data frames always use source 0, while Start uses the given sourceId.
        var message = Build(0, [0x02, .. CommandHandler.Convert2bit(frame), .. data.AsSpan(offset, len)]);
        offset += len;
        return message;
    }

    public static byte[] End(int frame) => Build(0, [0x03, .. CommandHandler.Convert2bit(frame)]);
}

/*
 * Builds on-demand response frames sent host-to-terminal from source 0 to one terminal ID.
 */
using System.Text;

namespace Swan.IPCAS.Command;

/// <summary>
/// 按需广播应答
/// </summary>
public static class OnDemandBuilder
{
    public static readonly Encoding GB2312;

    static OnDemandBuilder()
    {
        // GB2312 needs the code-pages provider on .NET Core; registering it here makes the
        // encoding available before any member is used.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        GB2312 = Encoding.GetEncoding("GB2312");
    }

    public static byte[] CreateMessage(int id, byte[] data) =>
        CommandHandler.BuildHPBCP(HeadType.HostToTerm, id, 0, CommandType.OnDemand, data);

    /// <summary>
    /// 多帧应答：第0帧为 子命令 0x0000 总帧数(2)，其后为各帧
    /// </summary>
    public static List<byte[]> CreateMessages(List<byte[]> datas, byte subCmd, int id)
    {
        // For three payloads and sub-command 0x30, the first frame's data is 30 00 00 00 03. The
        // three payloads then follow unchanged, so each must already carry its own sub-command and
        // frame number.
        var messages = new List<byte[]> { CreateMessage(id, [subCmd, 0, 0, .. CommandHandler.Convert2bit(datas.Count)]) };
        messages.AddRange(datas.Select(data => CreateMessage(id, data)));
        return messages;
    }

    /// <summary>
    /// Names are always GB2312 here, while MusicName uses whatever encoding the caller passes.
    /// </summary>
    public static byte[] SendName(int targetId, string name) =>
        [OnDemandSubCmd.TermName, .. CommandHandler.Convert2bit(targetId), .. GB2312.GetBytes(name)];

    public static byte[] MusicName(string name, Encoding encoding) => [OnDemandSubCmd.MusicName, .. encoding.GetBytes(name)];

    public static byte[] DeleteDbCommand() =>
        CommandHandler.BuildHPBCP(HeadType.HostToTerm, 0xFFFF, 0, CommandType.OnDemand, [OnDemandSubCmd.DeleteDb]);
}

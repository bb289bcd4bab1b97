namespace Swan.IPCAS.Command;

/// <summary>
/// 分区分组指令
/// </summary>
public static class GroupBuilder
{
    /// <summary>
    /// 设置终端分区：子命令 0x10 端口(2)=频道+30000，频道 0 为退出分区；sourceId 为命令ID
    /// </summary>
    public static byte[] SetAreaChannelCmd(byte[] headType, int channel, int sourceId, int targetId) =>
        CommandHandler.BuildHPBCP(headType, targetId, sourceId, CommandType.AreaGroupControl, [0x10, .. CommandHandler.Convert2bit(channel + 30000)]);
}

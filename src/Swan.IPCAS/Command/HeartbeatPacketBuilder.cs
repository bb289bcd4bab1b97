namespace Swan.IPCAS.Command;

public static class HeartbeatPacketBuilder
{
    /// <summary>
    /// 主机心跳应答：状态位 bit0 允许广播，bit1 考试模式
    /// </summary>
    public static byte[] ServerHeartbeat(byte status) =>
        CommandHandler.BuildHPBCP(HeadType.HostToTerm, 0xFFFF, 0, CommandType.HeartbeatPacketControl, [status]);
}

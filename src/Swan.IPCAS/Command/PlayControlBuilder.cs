/*
 * Each method builds a host-to-terminal PlayControl frame whose two data bytes are a fixed
 * sub-command and the priority. For example, Start(5, 0, 3) carries data 10 03 to terminal 5. The
 * priority is narrowed to its low 8 bits.
 */
namespace Swan.IPCAS.Command;

/// <summary>
/// 播放控制：数据 子命令(1) 优先级(1)；0x01 MP3 流，0x02 PCM 流，0x10 开始，0x11 暂停，0x12 继续，0x13 停止
/// </summary>
public static class PlayControlBuilder
{
    private static byte[] Build(int targetId, int sourceId, int priority, byte subCmd) =>
        CommandHandler.BuildHPBCP(HeadType.HostToTerm, targetId, sourceId, CommandType.PlayControl, [subCmd, (byte)priority]);

    public static byte[] PlayMp3(int targetId, int sourceId, int priority) => Build(targetId, sourceId, priority, 0x01);

    public static byte[] PlayPCM(int targetId, int sourceId, int priority) => Build(targetId, sourceId, priority, 0x02);

    public static byte[] Start(int targetId, int sourceId, int priority) => Build(targetId, sourceId, priority, 0x10);

    public static byte[] Pause(int targetId, int sourceId, int priority) => Build(targetId, sourceId, priority, 0x11);

    public static byte[] Resume(int targetId, int sourceId, int priority) => Build(targetId, sourceId, priority, 0x12);

    public static byte[] Stop(int targetId, int sourceId, int priority) => Build(targetId, sourceId, priority, 0x13);
}

/*
 * Builds alarm-control frames sent to every terminal (target 0xFFFF) and tells terminal alarms
 * from channel alarms by data length.
 */
namespace Swan.IPCAS.Command;

/// <summary>
/// 报警指令：数据 报警类型(1)，通道报警再带 通道(1)
/// </summary>
public static class AlarmBuilder
{
    public const byte AlarmStop = 0x00;
    public const byte AlarmStart = 0x01;

    /// <summary>
    /// 通知所有终端，sourceId 为报警终端
    /// </summary>
    public static byte[] AlarmCmd(int sourceId, byte alarmType) =>
        CommandHandler.BuildHPBCP(HeadType.HostToTerm, 0xFFFF, sourceId, CommandType.AlarmControl, [alarmType]);

    public static byte[] StartAlarmCmd(int sourceId) => AlarmCmd(sourceId, AlarmStart);

    public static byte[] StopAlarmCmd() => AlarmCmd(0, AlarmStop);

    /// <summary>
    /// A single data byte marks a terminal alarm; two bytes (type plus channel) mark a channel
    /// alarm.
    /// </summary>
    public static bool IsAlarmTerm(byte[] data) => data.Length == 1;

    public static bool IsAlarmChannel(byte[] data) => data.Length == 2;
}

using Furion.DatabaseAccessor;
using System.ComponentModel.DataAnnotations.Schema;
using Swan.IPCAS.Server.Database.Entitys.GroupArea;
using System.Text.Json.Serialization;


namespace Swan.IPCAS.Server.Database.Entitys.Terms;

/// <summary>
/// 警报类型
/// </summary>
public enum AlarmType : byte
{
    /// <summary>
    /// 线路异常
    /// </summary>
    TermDisconnect = 1,
    /// <summary>
    /// 功放异常
    /// </summary>
    PowerAmplifierDisconnect = 2,
    /// <summary>
    /// 功放过流
    /// </summary>
    PowerAmplifierOvercurrent = 4,
    /// <summary>
    /// 功放过压
    /// </summary>
    PowerAmplifierOvervoltage = 8,
    /// <summary>
    /// 功放过温
    /// </summary>
    PowerAmplifierOvertemperature = 16,
    /// <summary>
    /// 传感器异常
    /// </summary>
    SensorDisconnect = 32,
    /// <summary>
    /// 航空火警
    /// </summary>
    AviationFire = 64,
    /// <summary>
    /// 终端报警
    /// </summary>
    TermAlarm = 128
}

[Table("alarm_log")]
public class AlarmLog : EntityBase
{
    public DateTime Time { get; set; }
    public int TermId { get; set; }
    /// <summary>
    /// Names are stored on the log row, so later renames of the term or group do not change
    /// existing entries.
    /// </summary>
    public string TermName { get; set; }
    public string GroupName { get; set; }
    public int GroupId { get; set; }

    /// <summary>
    /// Not mapped, so TermId is a plain column with no foreign key behind it.
    /// </summary>
    [NotMapped]
    public Term Term { get; set; }
    /// <summary>
    /// Each AlarmType is one bit from 1 to 128, filling a byte. A combined value such as
    /// PowerAmplifierDisconnect | PowerAmplifierOvercurrent = 6 has no named member, and without
    /// [Flags] its ToString gives "6".
    /// </summary>
    public AlarmType AlarmType { get; set; }
}

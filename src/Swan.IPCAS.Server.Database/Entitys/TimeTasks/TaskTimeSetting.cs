using Furion.DatabaseAccessor;
using System.ComponentModel.DataAnnotations.Schema;

namespace Swan.IPCAS.Server.Database.Entitys.TimeTasks;

/// <summary>
/// Schedule settings for one TimeTask. There are no Column attributes, so column names follow the
/// property names, and renaming RepeadWeekDays or any other property renames its column.
/// </summary>
[Table("task_time_setting")]
public class TaskTimeSetting : EntityBase
{
    public int TaskId;
    [ForeignKey(nameof(TaskId))]
    public TimeTask Task { get; set; }
    /// <summary>
    /// 每周 星期几
    /// </summary>
    public int RepeadWeekDays { get; set; }
    /// <summary>
    /// 生效日期
    /// </summary>
    public DateTime StartDate { get; set; }
    /// <summary>
    /// 停止日期
    /// </summary>
    public DateTime StopDate { get; set; }
    /// <summary>
    /// 开始时间
    /// </summary>
    public string StartTime { get; set; }
    /// <summary>
    /// 停止时间
    /// </summary>
    public long StopTime { get; set; }
    /// <summary>
    /// 启用时间限制
    /// </summary>
    public bool TimeLimit { get; set; }
    /// <summary>
    /// 同终端间隔
    /// </summary>
    public bool NotContinue { get; set; }
    /// <summary>
    /// 重复播放
    /// </summary>
    public bool Repeat { get; set; }
    /// <summary>
    /// 重复次数
    /// </summary>
    public int RepeatTimes { get; set; }
    /// <summary>
    /// 跳过假日
    /// </summary>
    public bool PassHoliday { get; set; }
}

/*
 * Maps the time_task table: a scheduled task with priority, power times, volume, date range, start
 * and stop times, repeat and holiday rules, task and target types, and its owning User. A task may
 * belong to a Ring through the nullable RingId. Configure ties the task to its TaskGroup, TaskTerm
 * and TaskMedia rows through each one's TaskId. Since each TaskId is a required int, EF Core's
 * default for these links is cascade delete, so removing a task removes its join rows.
 */
using Furion.DatabaseAccessor;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Swan.IPCAS.Server.Database.Entitys.Account;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;

namespace Swan.IPCAS.Server.Database.Entitys.TimeTasks;

[Table("time_task")]
public class TimeTask : EntityBase, IEntityTypeBuilder<TimeTask>
{
    [Column("name")]
    public string Name { get; set; }

    /// <summary>
    /// Nullable so Ring's SetNull rule can detach the task when its ring is deleted.
    /// </summary>
    public int? RingId { get; set; }

    [ForeignKey(nameof(RingId))]
    public Ring Ring { get; set; }
    public int Priority { get; set; }//优先级
    public bool Freeze { get; set; }//冻结
    public bool Ramdon { get; set; }//随机
    public int PowerOnTime { get; set; }//任务开机时间
    public int PowerOffTime { get; set; }//任务关机时间
    public bool OnlyControlPower { get; set; }//仅控制电源
    public int Volume { get; set; }//音量
    public bool Alarm { get; set; }//警告音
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
    /// <summary>
    /// 任务类型
    /// </summary>
    public TaskType TaskType { get; set; }
    /// <summary>
    /// 目标类型
    /// </summary>
    public TargetType TargetType { get; set; }
    /// <summary>
    /// 创建人id
    /// </summary>
    public int UserId { get; set; }
    /// <summary>
    /// 创建人
    /// </summary>
    [ForeignKey(nameof(UserId))]
    public User User { get; set; }

    public List<TaskGroup> TaskGroups { get; set; }

    public List<TaskTerm> TaskTerms { get; set; }

    /// <summary>
    /// Media order comes from TaskMedia.Index; EF Core does not sort this list when loading it.
    /// </summary>
    public List<TaskMedia> TaskMedias { get; set; }

    public void Configure(EntityTypeBuilder<TimeTask> entityBuilder, DbContext dbContext, Type dbContextLocator)
    {
        entityBuilder.HasMany(tt => tt.TaskGroups).WithOne(t => t.TimeTask).HasForeignKey(t => t.TaskId);
        entityBuilder.HasMany(tt => tt.TaskTerms).WithOne(t => t.TimeTask).HasForeignKey(t => t.TaskId);
        entityBuilder.HasMany(tt => tt.TaskMedias).WithOne(t => t.TimeTask).HasForeignKey(t => t.TaskId);
    }
}

/*
 * Describes a trigger-driven task, made of millisecond timings and playback flags, and the three
 * link tables that attach groups, terms and media files to it. Configure gives TriggerTask a
 * one-to-many relation to each link type through the link row's TaskId. Each link row points at
 * one Group, Term or Media.
 */
using Furion.DatabaseAccessor;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Swan.IPCAS.Server.Database.Entitys.GroupArea;
using Swan.IPCAS.Server.Database.Entitys.Medias;
using Swan.IPCAS.Server.Database.Entitys.TimeTasks;
using Swan.IPCAS.Server.Database.Entitys.Terms;
using System.ComponentModel.DataAnnotations.Schema;

namespace Swan.IPCAS.Server.Database.Entitys.ActionTasks;

/// <summary>
/// 触发任务
/// </summary>
public class TriggerTask : EntityBase, IEntityTypeBuilder<TriggerTask>
{
    /// <summary>
    /// 名称
    /// </summary>
    [Column("name")]
    public string Name { get; set; }

    /// <summary>
    /// 延时启动时间 Ms
    /// </summary>
    public int DelayTime { get; set; }

    /// <summary>
    /// 停止播放时间 Ms
    /// </summary>
    public int StopTime { get; set; }

    /// <summary>
    /// 上电时间 Ms
    /// </summary>
    public int PowerOnTime { get; set; }

    /// <summary>
    /// 下电时间 Ms
    /// </summary>
    public int PowerOffTime { get; set; }

    /// <summary>
    /// 先启动冻结播放
    /// </summary>
    public bool Freeze { get; set; }

    /// <summary>
    /// 随机播放
    /// </summary>
    public bool Ramdon { get; set; }

    /// <summary>
    /// 只控制上下电
    /// </summary>
    public bool OnlyControlPower { get; set; }

    /// <summary>
    /// 音视频报警
    /// </summary>
    public bool Alarm { get; set; }

    public TargetType TargetType { get; set; }

    /// <summary>
    /// 群组
    /// </summary>
    public List<TriggerTaskGroup> TaskGroups { get; set; }

    /// <summary>
    /// 终端
    /// </summary>
    public List<TriggerTaskTerm> TaskTerms { get; set; }

    /// <summary>
    /// 音频文件
    /// </summary>
    public List<TriggerTaskMedia> TaskMedias { get; set; }

    /// <summary>
    /// Each HasMany uses the link row's TaskId as its foreign key, so a link row belongs to exactly
    /// one task.
    /// </summary>
    public void Configure(EntityTypeBuilder<TriggerTask> entityBuilder, DbContext dbContext, Type dbContextLocator)
    {
        entityBuilder.HasMany(tt => tt.TaskGroups).WithOne(t => t.Task).HasForeignKey(t => t.TaskId);
        entityBuilder.HasMany(tt => tt.TaskTerms).WithOne(t => t.Task).HasForeignKey(t => t.TaskId);
        entityBuilder.HasMany(tt => tt.TaskMedias).WithOne(t => t.Task).HasForeignKey(t => t.TaskId);
    }
}

/// <summary>
/// Link row between a trigger task and a group; TaskId is stored in the task_id column.
/// </summary>
[Table("trigger_task_group")]
public class TriggerTaskGroup : EntityBase
{
    [Column("task_id")]
    public int TaskId { get; set; }

    public TriggerTask Task { get; set; }

    public int GroupId { get; set; }

    /// <summary>
    /// 群组信息
    /// </summary>
    [ForeignKey(nameof(GroupId))]
    public Group Group { get; set; }
}

/// <summary>
/// Media link row. Index holds this file's play order within the task. MediaId pairs with the Media
/// navigation by EF naming convention, since no ForeignKey attribute is given.
/// </summary>
[Table("trigger_task_media")]
public class TriggerTaskMedia : EntityBase
{
    public int TaskId { get; set; }

    public TriggerTask Task { get; set; }

    public int MediaId { get; set; }

    /// <summary>
    /// 播放时的音频文件顺序号
    /// </summary>
    public int Index { get; set; }

    /// <summary>
    /// 音频文件信息
    /// </summary>
    public Media Media { get; set; }
}

/// <summary>
/// Term link row. Like the group link, its TaskId maps to task_id, while TriggerTaskMedia keeps the
/// default column name.
/// </summary>
[Table("trigger_task_term")]
public class TriggerTaskTerm : EntityBase
{
    [Column("task_id")]
    public int TaskId { get; set; }

    public TriggerTask Task { get; set; }

    public int TermId { get; set; }

    /// <summary>
    /// 终端信息
    /// </summary>
    [ForeignKey(nameof(TermId))]
    public Term Term { get; set; }
}

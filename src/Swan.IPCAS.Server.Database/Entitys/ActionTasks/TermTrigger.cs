/*
 * Maps one trigger channel of a terminal to the term_channel table, optionally bound to a
 * TriggerTask through the nullable TaskId. Configure ties each row to its Term's Triggers list and
 * deletes it together with that Term.
 */
using Furion.DatabaseAccessor;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Swan.IPCAS.Server.Database.Entitys.Terms;
using System.ComponentModel.DataAnnotations.Schema;

namespace Swan.IPCAS.Server.Database.Entitys.ActionTasks;

/// <summary>
/// 外部触发器
/// </summary>
[Table("term_channel")]
public class TermTrigger : EntityBase, IEntityTypeBuilder<TermTrigger>
{
    /// <summary>
    /// 终端信息
    /// </summary>
    [ForeignKey(nameof(TermId))]
    public Term Term { get; set; }

    /// <summary>
    /// 终端Id
    /// </summary>
    public int TermId { get; set; }

    /// <summary>
    /// 触发通道号
    /// </summary>
    public int ChannelId { get; set; }

    /// <summary>
    /// 终端名称
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// 终端触发状态
    /// </summary>
    public int Triggered { get; set; }

    /// <summary>
    /// 触发此通道对应的任务ID
    /// </summary>
    public int? TaskId { get; set; }

    /// <summary>
    /// 任务
    /// </summary>
    [ForeignKey(nameof(TaskId))]
    public TriggerTask Task { get; set; }

    /// <summary>
    /// Cascade delete removes a Term's trigger rows when the Term is deleted. The Task relation is
    /// declared with no inverse navigation, and because TaskId is nullable, a channel may have no
    /// task.
    /// </summary>
    public void Configure(EntityTypeBuilder<TermTrigger> entityBuilder, DbContext dbContext, Type dbContextLocator)
    {
        // 终端信息
        entityBuilder.HasOne(c => c.Term).WithMany(t => t.Triggers).HasForeignKey(e => e.TermId).OnDelete(DeleteBehavior.Cascade);
        // 任务
        entityBuilder.HasOne(c => c.Task);
    }
}

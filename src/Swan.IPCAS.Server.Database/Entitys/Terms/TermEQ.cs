/*
 * Stores one equalizer setting for a Term: an EQName, frequency, bandwidth and int Value, with
 * Current marking the active scene. Configure makes TermId a required key with cascade delete, so
 * removing a term removes all its EQ rows. The [ForeignKey] on Term names the same column.
 */
using Furion.DatabaseAccessor;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System.ComponentModel.DataAnnotations.Schema;

namespace Swan.IPCAS.Server.Database.Entitys.Terms;

[Table("term_eq")]
public class TermEQ : EntityBase, IEntityTypeBuilder<TermEQ>
{
    /// <summary>
    /// 终端信息
    /// </summary>
    [ForeignKey(nameof(TermId))]
    public Term Term { get; set; }

    /// <summary>
    /// 终端信息外键
    /// </summary>
    public int TermId { get; set; }

    /// <summary>
    /// 值
    /// </summary>
    public int Value { get; set; }

    /// <summary>
    /// 名称
    /// </summary>
    public EQName Name { get; set; }

    /// <summary>
    /// 频率
    /// </summary>
    public Frequency Frequency { get; set; }

    /// <summary>
    /// 带宽
    /// </summary>
    public BandWidth BandWidth { get; set; }

    /// <summary>
    /// 是否为当前场景
    /// </summary>
    public bool Current { get; set; }

    public void Configure(EntityTypeBuilder<TermEQ> entityBuilder, DbContext dbContext, Type dbContextLocator)
    {
        entityBuilder.HasOne(t => t.Term).WithMany(e => e.EQ).HasForeignKey(e => e.TermId).OnDelete(DeleteBehavior.Cascade);
    }
}

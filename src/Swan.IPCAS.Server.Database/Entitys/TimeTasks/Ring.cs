/*
 * Maps the ring table: a named set of TimeTasks that can be switched on with Active, owned by a
 * User. Configure links the tasks through RingId with SetNull. Deleting a ring therefore keeps its
 * tasks and clears their RingId, which works because RingId is nullable.
 */
using Furion.DatabaseAccessor;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Swan.IPCAS.Server.Database.Entitys.Account;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;

namespace Swan.IPCAS.Server.Database.Entitys.TimeTasks;

[Table("ring")]
public class Ring : EntityBase, IEntityTypeBuilder<Ring>
{
    [Column("ring_name")]
    public string RingName { get; set; }
    [Column("active")]
    public bool Active { get; set; }

    public int UserId { get; set; }

    /// <summary>
    /// 创建人
    /// </summary>
    [ForeignKey(nameof(UserId))]
    public User User { get; set; }

    public ICollection<TimeTask> Tasks;

    public void Configure(EntityTypeBuilder<Ring> entityBuilder, DbContext dbContext, Type dbContextLocator)
    {
        entityBuilder.HasMany(r => r.Tasks).WithOne(t => t.Ring).HasForeignKey(t => t.RingId).OnDelete(DeleteBehavior.SetNull);
    }
}

/*
 * Maps the group table: a named group with a channel, port, volume and order, owned by the User in
 * UserId. Its Configure method, run by Furion while the EF Core model is built, links the group to
 * its terms. Because of that link, deleting a group sets each member Term's GroupId to null
 * instead of deleting the term.
 */
using Furion.DatabaseAccessor;
using Microsoft.EntityFrameworkCore;
using Swan.IPCAS.Server.Database.Entitys.Account;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Swan.IPCAS.Server.Database.Entitys.Terms;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Swan.IPCAS.Server.Database.Entitys.GroupArea;

[Table("group")]
public class Group : EntityBase,IEntityTypeBuilder<Group>
{
    [Column("name")]
    public string Name { get; set; }//分组名
    [Column("channel")]
    [Range(0, 9999)]
    public int Channel { get; set; }
    [Column("port")]
    [Range(30000, 39999)]
    public int Port { get; set; }
    public int Volume { get; set; }
    public int Order { get; set; }
    public int UserId { get; set; }

    /// <summary>
    /// 创建人
    /// </summary>
    [ForeignKey(nameof(UserId))]
    public User User { get; set; }
    public ICollection<Term> Terms;

    public void Configure(EntityTypeBuilder<Group> entityBuilder, DbContext dbContext, Type dbContextLocator)
    {
        entityBuilder.HasMany(e => e.Terms).WithOne(e => e.Group).HasForeignKey(e=>e.GroupId).OnDelete(DeleteBehavior.SetNull);
    }
}

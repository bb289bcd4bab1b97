/*
 * Defines media libraries and a default library. Each read of DefaultLibs returns a fresh one-item
 * list holding the library with Id 1. That library has the same values that Configure seeds with
 * HasData, so the two must be edited together.
 */
using Furion.DatabaseAccessor;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System.ComponentModel.DataAnnotations.Schema;

namespace Swan.IPCAS.Server.Database.Entitys.Medias;

public class DefaultLibs {
    public List<Medialib> Medialibs {
        get {
            return new List<Medialib>() { new Medialib { Id=1, Name="默认列表", Describe="默认列表" } };
        }
    }
}


[Table("media_lib")]
public class Medialib : EntityBase, IEntityTypeBuilder<Medialib>
{
    public int? UserId { get; set; }
    public string Name { get; set; }

    public string Describe { get; set; }

    public string Path { get; set; }

    [NotMapped]
    public List<MediaLibMedia> MediaList { get; set; }

    public void Configure(EntityTypeBuilder<Medialib> entityBuilder, DbContext dbContext, Type dbContextLocator)
    {
        entityBuilder.HasData(new Medialib[] { new Medialib { Id = 1, Name = "默认列表", Describe = "默认列表" } });
        // Each MediaLibMedia row points to its library through the required MediaLibId.
        entityBuilder.HasMany(l => l.MediaList).WithOne(m => m.Medialib).HasForeignKey(m => m.MediaLibId);
    }
}

/*
 * Stores a named text job with its text, rate, voice, sample rate and path. Configure, run while
 * the model is built, sets up a one-to-one link in which TextMedia is the dependent side holding
 * TextTaskId.
 */
using Furion.DatabaseAccessor;
using Microsoft.EntityFrameworkCore;
using System;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System.ComponentModel.DataAnnotations.Schema;

namespace Swan.IPCAS.Server.Database.Entitys.Medias;

[Table("text_task")]
public class TextTask : EntityBase , IEntityTypeBuilder<TextTask>
{
    public string Name { get; set; }

    public string Text { get; set; }

    public int Rate { get; set; }

    public string Voice { get; set; }

    public string Path { get; set; }

    public int SampleRate { get; set; }

    [NotMapped]
    public TextMedia TextMedia { get; set; }

    public void Configure(EntityTypeBuilder<TextTask> entityBuilder, DbContext dbContext, Type dbContextLocator)
    {
        entityBuilder.HasOne(t => t.TextMedia).WithOne(t => t.TextTask).HasForeignKey<TextMedia>(t => t.TextTaskId);    
    }
}

/*
 * Links a Media row to the TextTask it belongs to; TextTask.Configure makes TextTaskId the key of
 * this one-to-one link.
 */
using Furion.DatabaseAccessor;
using System.ComponentModel.DataAnnotations.Schema;

namespace Swan.IPCAS.Server.Database.Entitys.Medias;

[Table("text_media")]
public class TextMedia : EntityBase
{
    public int MediaId { get; set; }

    public Media Media {get;set;}

    public int TextTaskId { get; set; }

    public TextTask TextTask { get; set; }
}

/*
 * Places a Media in a Medialib at a stored Index, so one media can appear in several libraries or
 * more than once in one.
 */
using Furion.DatabaseAccessor;
using System.ComponentModel.DataAnnotations.Schema;

namespace Swan.IPCAS.Server.Database.Entitys.Medias;

[Table("media_list")]
public class MediaLibMedia : EntityBase
{
    public Medialib? Medialib { get; set; }

    public int MediaLibId { get; set; }

    public Media Media { get; set; }

    public int MediaId { get; set; }

    public int Index { get; set; }
}

/*
 * Maps the area table with its own Id key, since it does not derive from EntityBase; Level and
 * UpperId may be null.
 */
using Furion.DatabaseAccessor;
using System.ComponentModel.DataAnnotations.Schema;

namespace Swan.IPCAS.Server.Database.Entitys.GroupArea;

[Table("area")]
public class Area
{
    public int Id { get; set; }
    public string Name { get; set; }
    public int? Level { get; set; }
    public int? UpperId { get; set; }
    public string Note { get; set; }
}

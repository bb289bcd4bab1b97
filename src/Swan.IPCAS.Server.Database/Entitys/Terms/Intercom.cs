/*
 * Lists the intercom targets of an encoding Term by Index. These rows are removed together with
 * their term by cascade, while TargetId has no foreign key.
 */
using Furion.DatabaseAccessor;
using System.ComponentModel.DataAnnotations.Schema;

namespace Swan.IPCAS.Server.Database.Entitys.Terms;

[Table("intercom")]
public class Intercom : EntityBase
{
    public int EncodeTermId { get; set; }
    [ForeignKey(nameof(EncodeTermId))]
    public Term EncodeTerm { get; set; }
    public bool IsTerm { get; set; }
    public int TargetId { get; set; }
    public int Index { get; set; }
}

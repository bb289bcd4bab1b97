/*
 * Pairs a Group with a Term in the group_term table; both keys are required ints, and no unique
 * index on the pair is declared here.
 */
using Furion.DatabaseAccessor;
using Swan.IPCAS.Server.Database.Entitys.Terms;
using System.ComponentModel.DataAnnotations.Schema;

namespace Swan.IPCAS.Server.Database.Entitys.GroupArea;

[Table("group_term")]
public class Groupterm : EntityBase
{
    public int GroupId { get; set; }
    public Group Group { get; set; }
    public int TermId { get; set; }
    public Term Term { get; set; }

}

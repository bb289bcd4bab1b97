/*
 * Joins a TimeTask to a single Term, with TaskId stored in column task_id and configured as the
 * key by TimeTask.Configure.
 */
using Furion.DatabaseAccessor;
using System.ComponentModel.DataAnnotations.Schema;
using Swan.IPCAS.Server.Database.Entitys.Terms;

namespace Swan.IPCAS.Server.Database.Entitys.TimeTasks;

[Table("task_term")]
public class TaskTerm : EntityBase
{
    [Column("task_id")]
    public int TaskId { get; set; }
    public TimeTask TimeTask { get; set; }

    public int TermId { get; set; }

    /// <summary>
    /// 终端
    /// </summary>
    [ForeignKey(nameof(TermId))]
    public Term Term { get; set; }

}

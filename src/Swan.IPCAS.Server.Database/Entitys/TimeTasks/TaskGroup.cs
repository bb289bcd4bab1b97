/*
 * Joins a TimeTask to a Group; TimeTask.Configure uses TaskId, stored in column task_id, as the
 * key, and GroupId points at the group.
 */
using Furion.DatabaseAccessor;
using System.ComponentModel.DataAnnotations.Schema;
using Swan.IPCAS.Server.Database.Entitys.GroupArea;
namespace Swan.IPCAS.Server.Database.Entitys.TimeTasks;

[Table("task_group")]
public class TaskGroup : EntityBase
{
    [Column("task_id")]
    public int TaskId { get; set; }
    public TimeTask TimeTask { get; set; }

    public int GroupId { get; set; }

    /// <summary>
    /// 分组
    /// </summary>
    [ForeignKey(nameof(GroupId))]
    public Group Group { get; set; }
}

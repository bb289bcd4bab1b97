/*
 * Orders media within a TimeTask by Index; unlike TaskGroup and TaskTerm, TaskId keeps its default
 * column name.
 */
using Furion.DatabaseAccessor;
using System.ComponentModel.DataAnnotations.Schema;
using Swan.IPCAS.Server.Database.Entitys.Medias;

namespace Swan.IPCAS.Server.Database.Entitys.TimeTasks;

[Table("task_media")]
public class TaskMedia : EntityBase
{
    public int TaskId { get; set; }
    public TimeTask TimeTask { get; set; }

    public int MediaId { get; set; }

    public Media Media { get; set; }

    public int Index { get; set; }
}

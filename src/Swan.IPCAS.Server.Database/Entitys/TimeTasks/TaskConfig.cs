/*
 * Holds playback settings for one TimeTask through the required TaskId. The fields repeat those on
 * TimeTask itself, and nothing in these classes keeps the two copies in step.
 */
using Furion.DatabaseAccessor;
using System.ComponentModel.DataAnnotations.Schema;

namespace Swan.IPCAS.Server.Database.Entitys.TimeTasks;

[Table("task_config")]
public class TaskConfig : EntityBase
{
    [ForeignKey(nameof(TaskId))]
    public TimeTask Task { get; set; }
    public int TaskId { get; set; }
    public int Priority { get; set; }//优先级
    public bool Freeze { get; set; }//冻结
    public bool Ramdon { get; set; }//随机
    public int PowerOnTime { get; set; }//任务开机时间
    public int PowerOffTime { get; set; }//任务关机时间
    public bool OnlyControlPower { get; set; }//仅控制电源
    public int Volume { get; set; }//音量
    public bool Alarm { get; set; }//警告音
}

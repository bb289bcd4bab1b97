using Furion.DatabaseAccessor;
using System.ComponentModel.DataAnnotations.Schema;

namespace Swan.IPCAS.Server.Database.Entitys.TimeTasks;

/// <summary>
/// 节假日表
/// </summary>
[Table("holiday")]
public class Holiday : EntityBase
{
    /// <summary>
    /// 节日
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// 开始时间
    /// </summary>
    public DateTime StartDate { get; set; }

    /// <summary>
    /// 结束时间
    /// </summary>
    public DateTime EndDate { get; set; }
}

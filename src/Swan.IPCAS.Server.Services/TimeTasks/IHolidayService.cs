/*
 * Contract for reading and saving holidays in bulk.
 */
using Swan.IPCAS.Server.Database.Entitys.TimeTasks;

namespace Swan.IPCAS.Server.Services.TimeTasks;

/// <summary>
/// 节假日服务
/// </summary>
public interface IHolidayService
{
    List<Holiday> GetAll();
    Task<bool> SaveRange(List<Holiday> holidays);
    Task<bool> UpdateRange(List<Holiday> holidays);
}

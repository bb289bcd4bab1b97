/*
 * Contract for storing alarm logs and reading them page by page.
 */
using Swan.IPCAS.Server.Database.Entitys.Terms;

namespace Swan.IPCAS.Server.Services.Terms;

/// <summary>
/// 报警记录服务
/// </summary>
public interface IAlarmLogService
{
    Task<AlarmLog?> Insert(AlarmLog alarmLog);
    /// <summary>
    /// The page size comes before the page index.
    /// </summary>
    PagedList<AlarmLog> GetPage(int pageSize, int pageIndex);
}

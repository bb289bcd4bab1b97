/*
 * Contract for listing and saving alarm rings.
 */
using Swan.IPCAS.Server.Database.Entitys.TimeTasks;

namespace Swan.IPCAS.Server.Services.TimeTasks;

/// <summary>
/// 闹铃服务
/// </summary>
public interface IRingService
{
    List<Ring> GetAll();
    Task<bool> Save(Ring ring);
}

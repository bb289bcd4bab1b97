/*
 * Contract for saving the intercom targets of a source terminal.
 */
using Swan.IPCAS.Server.Database.Entitys.Terms;

namespace Swan.IPCAS.Server.Services.Terms;

/// <summary>
/// 对讲（解码）服务
/// </summary>
public interface IIntercomService
{
    Task<bool> SaveIntercom(int sourceId, List<Intercom> intercom);
}

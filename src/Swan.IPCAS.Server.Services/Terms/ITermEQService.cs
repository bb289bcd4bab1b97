/*
 * Contract for saving terminal equalizer settings in bulk.
 */
using Swan.IPCAS.Server.Database.Entitys.Terms;

namespace Swan.IPCAS.Server.Services.Terms;

/// <summary>
/// 终端均衡服务
/// </summary>
public interface ITermEQService
{
    Task Update(List<TermEQ> eQ);
}

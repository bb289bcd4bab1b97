/*
 * Contract for reading and saving SysConfig name and value rows.
 */
using Swan.IPCAS.Server.Database.Entitys.Conf;

namespace Swan.IPCAS.Server.Services.Config;

/// <summary>
/// 系统配置服务
/// </summary>
public interface IBaseConfService
{
    List<SysConfig> GetAllSysConfig();
    Task SaveSysConfigsAsync(params SysConfig[] sysConfigs);
    Task<SysConfig> GetSysConfigByName(string name);
}

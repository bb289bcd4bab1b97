/*
 * Reads and writes system configuration rows through a repository taken from a service scope this
 * instance creates for itself. Single-item lookups are kept in the shared memory cache under
 * "SysConfig" plus the item name, so "Port" becomes "SysConfigPort". GetAllSysConfig skips the
 * cache, and saving evicts the affected keys.
 */
using Furion.DatabaseAccessor;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Caching.Memory;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Swan.IPCAS.Server.Database.Entitys.Conf;

namespace Swan.IPCAS.Server.Services.Config.Impl;

public class BaseConfService : IBaseConfService, IDisposable
{
	private readonly ILogger<BaseConfService> logger;
	private readonly IMemoryCache memoryCache;
	private IServiceProvider serviceProvider;
	private readonly IServiceScope scope;

	public BaseConfService(ILogger<BaseConfService> logger, IMemoryCache memoryCache, IServiceScopeFactory serviceScopeFactory)
	{
		this.logger = logger;
		this.memoryCache = memoryCache;
		// The scope lives as long as this instance and is released in Dispose; every method
		// resolves its repository from it, so none should run after Dispose.
		scope = serviceScopeFactory.CreateScope();
		serviceProvider = scope.ServiceProvider;
	}
	/// <summary>
	/// 随所属作用域释放自建的作用域
	/// </summary>
	public void Dispose() => scope.Dispose();
	/// <summary>
	/// 获取所有系统配置项
	/// </summary>
	public List<SysConfig> GetAllSysConfig()
	{
		IRepository<SysConfig>? sysConfRep = serviceProvider.GetService<IRepository<SysConfig>>();
		return sysConfRep.Entities.AsNoTracking().ToList();
	}
	/// <summary>
	/// 保存系统配置至数据库中
	/// </summary>
	public async Task SaveSysConfigsAsync(params SysConfig[] sysConfigs)
	{
		IRepository<SysConfig>? sysConfRep = serviceProvider.GetService<IRepository<SysConfig>>();
		// Only the Value column is written, so a changed Name or any other field on the passed
		// object is not saved.
		string[] propertyNames = new[] { nameof(SysConfig.Value) };
		foreach (SysConfig prop in sysConfigs)
		{
			memoryCache.Remove("SysConfig" + prop.Name);
			logger.LogDebug("更新设置项：" + prop.Name);
			await sysConfRep.UpdateIncludeAsync(prop, propertyNames);
		}
		await sysConfRep.SaveNowAsync();
		// Evicting again after the save drops any entry that a GetSysConfigByName call refilled
		// with the old value while the updates were pending.
		foreach (SysConfig prop in sysConfigs)
		{
			memoryCache.Remove("SysConfig" + prop.Name);
		}
	}
	/// <summary>
	/// 通过配置项名称获取配置项
	/// </summary>
	public async Task<SysConfig> GetSysConfigByName(string name)
	{
		if (memoryCache.TryGetValue("SysConfig" + name, out SysConfig sysConfig)) return sysConfig;
		IRepository<SysConfig>? sysConfRep = serviceProvider.GetService<IRepository<SysConfig>>();
		sysConfig = await sysConfRep.Entities.AsNoTracking().FirstOrDefaultAsync(c => c.Name == name);
		// A missing name stores null under the key too, so later calls return null from the cache
		// without a query until the key is evicted.
		memoryCache.Set("SysConfig" + name, sysConfig);
		return sysConfig;
	}
}

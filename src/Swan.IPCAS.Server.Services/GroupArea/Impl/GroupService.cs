/*
 * Handles database access for channel groups and their member terminals through repositories
 * injected per instance. Most lookups eager-load each group's Terms so callers can read the
 * members without another query. The read methods log failures and return null or an empty list,
 * while DeleteAsync and UpdateAsync log the error and rethrow it. Writes use the Now variants,
 * which save at once.
 */
using AutoMapper;
using Furion.DatabaseAccessor;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using Swan.IPCAS.Protobuf;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Caching.Memory;
using Swan.IPCAS.Server.Services.AutoMapper;
using Swan.IPCAS.Server.Database.Entitys.Command;
using Swan.IPCAS.Server.Database.Entitys.GroupArea;
using Swan.IPCAS.Server.Database.Entitys.Terms;

namespace Swan.IPCAS.Server.Services.GroupArea.Impl;

public class GroupService : IGroupService
{
	private readonly IRepository<CommandMessage> commandSet;
	private IRepository<Group> groupRepository;
	private readonly IRepository<Term> termRepository;
	private readonly IMemoryCache memoryCache;
	private readonly ILogger<GroupService> logger;

	public GroupService(IMemoryCache memoryCache, ILogger<GroupService> logger, IRepository<CommandMessage> commandSet, IRepository<Group> GroupSet, IRepository<Term> termRepository)
	{
		this.memoryCache = memoryCache;
		this.logger = logger;
		this.commandSet = commandSet;
		groupRepository = GroupSet;
		this.termRepository = termRepository;
	}
	/// <summary>
	/// 获取所有分组数据
	/// </summary>
	public List<Group> GetAll()
	{
		// Only GetAll also loads each term's EQ, two levels deep.
		IQueryable<Group> query = groupRepository
			.Include(g => g.Terms).ThenInclude(t => t.EQ)
			.Select(g => g);
		return query.ToList();
	}

	/// <summary>
	/// 通过Id查询分组
	/// </summary>
	public Group? GetById(int id)
	{
		try
		{
			Group? group = groupRepository
				.Include(g => g.Terms)
				.FirstOrDefault(g => g.Id == id);
			return group;
		}
		catch (Exception e)
		{
			logger.LogError(e.Message);
			return null;
		}
	}

	/// <summary>
	/// 通过分组Id查找终端集合
	/// </summary>
	public List<Term> GetTermByGroup(int id)
	{
		try
		{
			Group? group = groupRepository?.Include(g => g.Terms).FirstOrDefault(g => g.Id == id);
			// A missing id is sent into the catch, so the caller gets an empty list, the same
			// result as a group that has no terms.
			if (group == null) throw new Exception();
			return group.Terms.ToList();
		}
		catch (Exception e)
		{
			logger.LogError(e.Message);
			return new List<Term>();
		}
	}

	/// <summary>
	/// 插入数据库中
	/// </summary>
	public async Task<Group?> InsertAsync(Group group)
	{
		try
		{
			var res = await groupRepository.InsertNowAsync(group);
			return res.Entity;
		}
		catch (Exception e)
		{
			logger.LogError(e.Message);
			return null;
		}
	}

	/// <summary>
	/// 删除分组
	/// </summary>
	public async Task DeleteAsync(Group group)
	{
		try
		{
			// The group is reloaded with its Terms so the tracked instance with its members loaded
			// is deleted, not the caller's object. An unknown id does nothing.
			var entity = groupRepository.Include(g => g.Terms).FirstOrDefault(g => g.Id == group.Id);
			if (entity != null)
			{

				await groupRepository.DeleteNowAsync(entity);
			}
		}
		catch (Exception e)
		{
			logger.LogError(e.Message);
			throw;
		}
	}

	/// <summary>
	/// 设置可调节标志
	/// </summary>
	public async Task SetVolumAsync(Group group)
	{
		// Only Volume is copied onto the tracked entity, and SaveNowAsync still runs when no group
		// matches, in which case there is nothing to save.
		var entity = groupRepository.FirstOrDefault(g => g.Id == group.Id);
		if (entity != null)
		{
			entity.Volume = group.Volume;
		}
		await groupRepository.SaveNowAsync();
	}

	/// <summary>
	/// 修改分组
	/// </summary>
	public async Task UpdateAsync(Group group)
	{
		try
		{
			// The passed group is marked modified as a whole, so all of its columns are written
			// from the caller's values.
			var entry = await groupRepository.UpdateNowAsync(group);
		}
		catch (Exception e)
		{
			logger.LogError(e.Message);
			throw;
		}
	}

	/// <summary>
	/// Builds the protobuf form by filling scalar fields through AutoMap and then mapping and
	/// appending a TermInfo for each term, so Terms must already be loaded.
	/// </summary>
	private GroupData Map(Group group)
	{
		var result = group.AutoMap<GroupData>();
		foreach (var item in group.Terms)
		{
			result.TermInfos.Add(item.AutoMap<Protobuf.TermInfo>());
		}
		return result;
	}

	public Group? GetByChannel(int channel)
	{
		try
		{
			// If several groups share a channel, the first one the query returns is used.
			Group? group = groupRepository
				.Include(g => g.Terms)
				.FirstOrDefault(g => g.Channel == channel);
			return group;
		}
		catch (Exception e)
		{
			logger.LogError(e.Message);
			return null;
		}
	}

	public List<Group> GetByIds(List<int> targetIds)
	{
		// Contains on the id list becomes an IN filter. Ids with no matching group are skipped,
		// and an empty list returns no groups.
		return groupRepository.Include(g => g.Terms).Where(g => targetIds.Contains(g.Id)).ToList();
	}
}

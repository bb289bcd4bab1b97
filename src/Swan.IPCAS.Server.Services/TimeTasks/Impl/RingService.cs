/*
 * Lists Ring records with their Tasks and inserts single rings through an injected repository,
 * reporting insert success as a bool.
 */
using Furion.DatabaseAccessor;
using Furion.DependencyInjection;
using Swan.IPCAS.Server.Database.Entitys.TimeTasks;
using Microsoft.EntityFrameworkCore;

namespace Swan.IPCAS.Server.Services.TimeTasks.Impl;

public class RingService : IRingService
{
	private IRepository<Ring> service;

	public RingService(IRepository<Ring> service)
	{
		this.service = service;
	}

	public List<Ring> GetAll()
	{
		// Include loads each ring's Tasks in the same query, so they are filled in after ToList.
		var query = this.service.Include(ring => ring.Tasks);
		return query.ToList();
	}

	public async Task<bool> Save(Ring ring)
	{
		try
		{
			await this.service.InsertNowAsync(ring);
			return true;
		}
		catch
		{
			return false;
		}
	}

}

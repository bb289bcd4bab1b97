/*
 * Reads and writes Holiday records through an injected repository: GetAll loads every row into a
 * list, while SaveRange and UpdateRange write a whole batch and report the outcome as a bool.
 */
using Furion.DatabaseAccessor;
using Furion.DependencyInjection;
using Swan.IPCAS.Server.Database.Entitys.TimeTasks;

namespace Swan.IPCAS.Server.Services.TimeTasks.Impl;

public class HolidayService : IHolidayService
{
	private IRepository<Holiday> service;

	public HolidayService(IRepository<Holiday> service)
	{
		this.service = service;
	}

	public List<Holiday> GetAll()
	{
		var query = this.service.Entities;
		return query.ToList();
	}
	public async Task<bool> SaveRange(List<Holiday> holidays)
	{
		// Any exception from the insert is caught and turned into false, so callers get no error
		// detail.
		try
		{
			await this.service.InsertNowAsync(holidays);
			return true;
		}
		catch
        {
			return false;
		}

	}

	public async Task<bool> UpdateRange(List<Holiday> holidays)
	{
		try
		{
			await this.service.UpdateNowAsync(holidays.ToArray());
			return true;
		}
		catch
        {
			return false;
		}
	}
}

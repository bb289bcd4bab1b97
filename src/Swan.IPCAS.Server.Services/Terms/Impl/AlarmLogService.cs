/*
 * Records alarm log entries through a Furion repository and reads them back, either as one page
 * sorted newest first or as an unexecuted query. An insert is saved immediately, and a failed
 * insert is logged and reported as null instead of being thrown.
 */
using Furion.DatabaseAccessor;
using Microsoft.Extensions.Logging;
using Swan.IPCAS.Server.Database.Entitys.Terms;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Swan.IPCAS.Server.Services.Terms.Impl
{
    public class AlarmLogService : IAlarmLogService
    {

        private readonly IRepository<AlarmLog> alarmLogSet;
        private readonly ILogger<AlarmLogService> logger;

        public AlarmLogService(IRepository<AlarmLog> alarmLogSet, ILogger<AlarmLogService> logger)
        {
            this.alarmLogSet = alarmLogSet;
            this.logger = logger;
        }

        /// <summary>
        /// Saves at once with InsertNowAsync; on any exception, only the message is logged and the
        /// caller receives null.
        /// </summary>
        public async Task<AlarmLog?> Insert(AlarmLog alarmLog)
        {
            try
            {
                logger.LogDebug("发生警报");
                var entry = await alarmLogSet.InsertNowAsync(alarmLog);
                return entry.Entity;
            }
            catch (Exception e)
            {
                logger.LogError(e.Message);
                return null;
            }
        }

        public PagedList<AlarmLog> GetPage(int pageSize, int pageIndex)
        {
            // Descending Time puts the newest alarms first, and note that ToPagedList takes
            // pageIndex before pageSize.
            PagedList<AlarmLog> pagedList = alarmLogSet.Entities.OrderByDescending(l => l.Time).ToPagedList(pageIndex, pageSize);
            return pagedList;
        }

        public IQueryable<AlarmLog> GetAll()
        {
            // The query does not run here; callers filter it and run it by enumerating.
            return alarmLogSet.AsQueryable();
        }
    }
}

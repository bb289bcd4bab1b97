/*
 * Manages scheduled tasks stored through Furion repositories, together with their linked media,
 * groups and terms: it creates, replaces, deletes and loads them. Most reads use AsNoTracking with
 * eager includes, so the tasks they return are detached snapshots. The UpdateIndex overloads
 * instead load tracked entities, so that renumbering the media order is persisted by SaveNowAsync.
 * GetLatestTaskList picks tasks starting within the next ten minutes. It combines one-off tasks
 * dated today with weekly repeating tasks whose day mask includes today. The link repositories
 * used for deletes are resolved from the service provider on each call.
 */
using Furion.DatabaseAccessor;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Swan.IPCAS.Server.Database.Entitys.GroupArea;
using Swan.IPCAS.Server.Database.Entitys.Medias;
using Swan.IPCAS.Server.Database.Entitys.Terms;
using Swan.IPCAS.Server.Database.Entitys.TimeTasks;
using Swan.IPCAS.Server.Services.GroupArea;
using Swan.IPCAS.Server.Services.Medias;
using Swan.IPCAS.Server.Services.Terms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Swan.IPCAS.Server.Services.TimeTasks.Impl
{
    public class TaskService : ITaskService
    {
        private readonly IMediumService mediumService;
        private readonly ITermService termService;
        private readonly IGroupService groupService;
        private readonly IRepository<TaskMedia> taskMediaRepository;
        private readonly ILogger<TaskService> logger;
        private readonly IServiceProvider serviceProvider;
        private IRepository<TimeTask> timeTaskService;
        /// <summary>
        /// The TimeTask repository is injected directly, while the media, term and group services
        /// and the TaskMedia repository are resolved from the provider once, at construction.
        /// </summary>
        public TaskService(ILogger<TaskService> logger, IServiceProvider serviceProvider, IRepository<TimeTask> timeTaskService)
        {
            mediumService = serviceProvider.GetRequiredService<IMediumService>();
            termService = serviceProvider.GetRequiredService<ITermService>();
            groupService = serviceProvider.GetRequiredService<IGroupService>();
            taskMediaRepository = serviceProvider.GetRequiredService<IRepository<TaskMedia>>();
            this.logger = logger;
            this.serviceProvider = serviceProvider;
            this.timeTaskService = timeTaskService;
        }

        /// <summary>
        /// Deletes every media, group and term link row of the task, then updates the task row
        /// itself. Any exception is logged and reported as false rather than rethrown.
        /// </summary>
        public async Task<bool> UpdateNowAsync(TimeTask timeTask)
        {
            try
            {
                var taskMediaService = serviceProvider.GetRequiredService<IRepository<TaskMedia>>();
                var taskGroupService = serviceProvider.GetRequiredService<IRepository<TaskGroup>>();
                var taskTermService = serviceProvider.GetRequiredService<IRepository<TaskTerm>>();

                await taskMediaService.DeleteAsync(taskMediaService.Where(tm => tm.TaskId == timeTask.Id).ToArray());
                await taskGroupService.DeleteAsync(taskGroupService.Where(tg => tg.TaskId == timeTask.Id).ToArray());
                await taskTermService.DeleteAsync(taskTermService.Where(tt => tt.TaskId == timeTask.Id).ToArray());
                await timeTaskService.UpdateNowAsync(timeTask);
                return true;
            }catch (Exception e){ 
                logger.LogError(e.Message);
                return false;
            }
        }

        /// <summary>
        /// InsertNowAsync saves immediately, so the returned entity already holds values the
        /// database generated.
        /// </summary>
        public async Task<TimeTask> Add(TimeTask timeTask)
        {
            var result = await timeTaskService.InsertNowAsync(timeTask);
            return result.Entity;
        }

        /// <summary>
        /// Loads every task with all three link collections and their targets, untracked.
        /// </summary>
        public List<TimeTask> GetAllRingTask()
        {
            return timeTaskService.Entities.AsNoTracking().Include(t => t.TaskMedias).ThenInclude(tm => tm.Media).Include(t => t.TaskGroups).ThenInclude(tg => tg.Group).Include(t => t.TaskTerms).ThenInclude(tt => tt.Term).ToList();
        }
        public List<TimeTask> GetLatestTaskList(TimeSpan timeSpan)
        {
            // The stored RepeadWeekDays value is a bitmask of Day flags, not DayOfWeek's 0–6
            // numbering, so today's DayOfWeek is translated through this map before the mask test.
            var weekDay = new Dictionary<DayOfWeek, Day>()
            {
                { DayOfWeek.Monday,Day.Mon},
                { DayOfWeek.Tuesday,Day.Tue},
                { DayOfWeek.Wednesday,Day.Wed},
                { DayOfWeek.Thursday,Day.Thu},
                { DayOfWeek.Friday,Day.Fri},
                { DayOfWeek.Saturday,Day.Sat},
                { DayOfWeek.Sunday,Day.Sun}
            };
            // One-off tasks are those with RepeadWeekDays equal to Day.None and a start date on
            // today's calendar day, matched by year and day of year.
            List<TimeTask> timeTasks = timeTaskService.Entities.AsNoTracking().Include(t => t.TaskMedias).ThenInclude(tm => tm.Media).Include(t => t.TaskGroups).ThenInclude(tg => tg.Group).Include(t => t.TaskTerms).ThenInclude(tt => tt.Term).Where(t => t.RepeadWeekDays == (int)Day.None && t.StartDate.Year == DateTime.Now.Year && t.StartDate.DayOfYear == DateTime.Now.DayOfYear).ToList();
            var daycode = (int)weekDay[DateTime.Now.DayOfWeek];
            // Repeating tasks must already have started and have today's bit set; for example, a
            // Mon|Wed mask ANDed with Wed is nonzero on Wednesday. Since && binds tighter than ||,
            // a task with NotContinue set also needs a StopDate still in the future, while the
            // others repeat without end.
            List<TimeTask> repeatTasks = timeTaskService.Entities.AsNoTracking().Include(t => t.TaskMedias).ThenInclude(tm => tm.Media).Include(t => t.TaskGroups).ThenInclude(tg => tg.Group).Include(t => t.TaskTerms).ThenInclude(tt => tt.Term).Where(t => t.RepeadWeekDays != (int)Day.None && t.StartDate < DateTime.Now).Where(t => (t.RepeadWeekDays & daycode) != 0).Where(t => t.NotContinue && t.StopDate > DateTime.Now || t.NotContinue == false).ToList();
            timeTasks.AddRange(repeatTasks);
            // This filter runs in memory. If StartTime holds only a time of day,
            // Convert.ToDateTime places it on today's date. Only unfrozen tasks starting strictly
            // between now and ten minutes from now remain; at 08:55, a 09:00 task passes and a
            // 09:10 task does not.
            var result = timeTasks.Where(t => Convert.ToDateTime(t.StartTime) - DateTime.Now > TimeSpan.Zero && Convert.ToDateTime(t.StartTime) - DateTime.Now < TimeSpan.FromMinutes(10) && t.Freeze == false).ToList();
            return result;
        }

        /// <summary>
        /// Removes the task's media and term links and then the task, inside one transaction that
        /// is committed only after SaveNowAsync succeeds. On an exception the transaction is
        /// disposed uncommitted, so the database rolls it back, and the method returns false.
        /// </summary>
        public async Task<bool> Delete(int id)
        {
            using var transaction = timeTaskService.Database.BeginTransaction();
            try
            {
                var taskTermService = serviceProvider.GetRequiredService<IRepository<TaskTerm>>();
                var taskMediaService = serviceProvider.GetRequiredService<IRepository<TaskMedia>>();
                await taskMediaService.DeleteAsync(taskMediaService.Where(t => t.TaskId == id));
                await taskTermService.DeleteAsync(taskTermService.Where(t => t.TaskId == id));
                await timeTaskService.DeleteAsync(id);
                await timeTaskService.SaveNowAsync();
                await transaction.CommitAsync();
                return true;
            }
            catch (Exception e)
            {
                logger.LogError(e.Message);
                return false;
            }

        }

        public async Task<TimeTask> GetById(int id)
        {
            if (timeTaskService == null)
                return null;

            return await timeTaskService.Entities.AsNoTracking().Include(t => t.TaskMedias).ThenInclude(tm => tm.Media).Include(t => t.TaskGroups).ThenInclude(tg => tg.Group).Include(t => t.TaskTerms).ThenInclude(tt => tt.Term)
                .FirstOrDefaultAsync(tt => tt.Id == id);
        }

        /// <summary>
        /// Returns a deferred, untracked query of the tasks that link to the given media id; it
        /// executes when the caller enumerates it.
        /// </summary>
        public IQueryable<TimeTask> GetByMediaId(int mId)
        {
            return timeTaskService.Entities.AsNoTracking().Include(t => t.TaskMedias).Where(t => t.TaskMedias.Select(m => m.MediaId).Contains(mId));
        }

        /// <summary>
        /// The task is loaded tracked so the index changes are saved. Its media links are
        /// renumbered 0..n-1 in whatever order the collection was loaded.
        /// </summary>
        public async Task UpdateIndex(int id)
        {
            var task = timeTaskService.Include(t => t.TaskMedias).ThenInclude(tm => tm.Media).FirstOrDefault(t => t.Id == id);
            if (task == null)
                return;

            for (int i = 0; i < task.TaskMedias.Count; i++)
            {
                task.TaskMedias[i].Index = i;
            }
            await timeTaskService.SaveNowAsync();
        }

        /// <summary>
        /// For each id, the links are sorted by their current Index and renumbered, which closes
        /// gaps but keeps their relative order; for example, 2, 5, 9 becomes 0, 1, 2. Ids with no
        /// task are skipped, and one save at the end commits every change.
        /// </summary>
        public async Task UpdateIndex(List<int> taskIds)
        {
            foreach (var taskid in taskIds) {
                var task = timeTaskService.Include(t => t.TaskMedias).FirstOrDefault(t => t.Id == taskid);
                if (task != null) {
                    var tm = task.TaskMedias.OrderBy(t => t.Index).ToList();
                    for (int i = 0; i < tm.Count(); i++)
                    {
                        tm[i].Index = i;
                    }
                }
            }
            await timeTaskService.SaveNowAsync();
        }

        /// <summary>
        /// Runs one query per media, then removes duplicates, so a task linked to two of the given
        /// media appears only once.
        /// </summary>
        public List<int> GetTaskIdsByMedia(Media[] medias)
        {
            var taskids = new List<int>();
            foreach (var media in medias)
            {
                var taskMedias = taskMediaRepository.Where(t => t.MediaId == media.Id).ToList();
                var ids = taskMedias.Select(t => t.TaskId);
                taskids.AddRange(ids);
            }
            taskids = taskids.Distinct().ToList();
            return taskids;
        }
    }
}

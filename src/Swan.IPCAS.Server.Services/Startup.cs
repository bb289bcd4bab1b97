/*
 * Registers the application's services for Furion. ConfigureServices maps each service interface
 * to a scoped implementation, adds StartUpIniter as a hosted service and registers AutoMapper.
 * When the host starts, StartUpIniter seeds system configuration through ConfigSeed and logs only
 * the message of any failure. It also offers ScanFiles, which indexes media files under each
 * library path by MD5 and fills in missing hashes. MigrateDataAsync folds each task's separate
 * time-setting and config rows into its TimeTask row and deletes those rows. ExecuteAsync calls
 * neither of these two.
 */
using Furion;
using Furion.DatabaseAccessor;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using Swan.IPCAS.Server.Core.Utils;
using Swan.IPCAS.Server.Database.Entitys.Conf;
using Swan.IPCAS.Server.Database.Entitys.Medias;
using Swan.IPCAS.Server.Database.Entitys.TimeTasks;
using Swan.IPCAS.Server.Services.Account;
using Swan.IPCAS.Server.Services.Account.Impl;
using Swan.IPCAS.Server.Services.AutoMapper;
using Swan.IPCAS.Server.Services.Command;
using Swan.IPCAS.Server.Services.Command.Impl;
using Swan.IPCAS.Server.Services.Config;
using Swan.IPCAS.Server.Services.Config.Impl;
using Swan.IPCAS.Server.Services.GroupArea;
using Swan.IPCAS.Server.Services.GroupArea.Impl;
using Swan.IPCAS.Server.Services.Medias;
using Swan.IPCAS.Server.Services.Medias.Impl;
using Swan.IPCAS.Server.Services.Terms;
using Swan.IPCAS.Server.Services.Terms.Impl;
using Swan.IPCAS.Server.Services.TimeTasks;
using Swan.IPCAS.Server.Services.TimeTasks.Impl;

namespace Swan.IPCAS.Server.Services
{
    public class Startup : AppStartup
    {
        public void ConfigureServices(IServiceCollection services)
        {
            _ = services.AddScoped<IUserService, UserService>();
            _ = services.AddScoped<ITermEQService, TermEQService>();
            _ = services.AddScoped<ITermService, TermService>();
            _ = services.AddScoped<ITaskService, TaskService>();
            _ = services.AddScoped<IRingService, RingService>();
            _ = services.AddScoped<IMediumService, MediumService>();
            _ = services.AddScoped<IMedialibService, MedialibService>();
            _ = services.AddScoped<IGroupService, GroupService>();
            _ = services.AddScoped<IBaseConfService, BaseConfService>();
            _ = services.AddScoped<ICommandMessageService, CommandMessageService>();
            _ = services.AddScoped<IHolidayService, HolidayService>();
            _ = services.AddScoped<IIntercomService, IntercomService>();
            _ = services.AddScoped<IAlarmLogService, AlarmLogService>();
            // The host starts this background service at startup and calls its ExecuteAsync once.
            _ = services.AddHostedService<StartUpIniter>();
            _ = services.RegistAutoMapper();
        }
        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
        }
    }

    internal class StartUpIniter : BackgroundService
    {
        private readonly ILogger<StartUpIniter> logger;
        private readonly IMedialibService _medialibService;
        private readonly IMediumService _mediumService;
        private readonly IServiceProvider serviceProvider;
        /// <summary>
        /// Each CreateScope call makes its own scope. The two services and serviceProvider
        /// therefore come from three distinct scopes and keep their scoped instances, such as a
        /// DbContext, for this object's lifetime rather than per request.
        /// </summary>
        public StartUpIniter(ILogger<StartUpIniter> logger,
                            IServiceScopeFactory factory)
        {
            this.logger = logger;
            _medialibService =
                factory.CreateScope().ServiceProvider.GetRequiredService<IMedialibService>();
            _mediumService = factory.CreateScope().ServiceProvider.GetRequiredService<IMediumService>();
            serviceProvider = factory.CreateScope().ServiceProvider;
        }

        /// <summary>
        /// Runs once. Any exception from seeding is logged at Debug level with its message only,
        /// and startup continues.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            try
            {
                var repo = App.GetService<IRepository<SysConfig>>();
                await ConfigSeed.InitSysConfigSeed(repo);
            }
            catch (Exception ex)
            {
                logger.LogDebug(ex.Message);
            }
        }
        public async Task ScanFiles()
        {
            // Each library path is searched in its Swan\IPCAS\media subfolder, combined with
            // backslashes. Libraries with a null path or no such folder are skipped.
            foreach (var item in _medialibService.GetAll())
            {
                if (item.Path is null) { continue; }
                DirectoryInfo dir = new(Path.Combine(item.Path, "Swan\\IPCAS\\media"));

                if (dir.Exists) await ScanLocalFile(dir);
            }
            // Second pass: media with a null or empty MD5 are hashed from their FilePath. A failed
            // hash leaves MD5 unchanged, but every listed item is still passed to the single
            // UpdateAsync call.
            var medias = _mediumService.All().Where(m => string.IsNullOrEmpty(m.MD5)).ToList();
            if (medias.Count() > 0)
            {
                foreach (var item in medias)
                {
                    try
                    {
                        item.MD5 = MD5AlgorithmUtil.GetMD5HashCodeFromFile(item.FilePath);
                    }
                    catch { }
                }
                await _mediumService.UpdateAsync(medias);
            }
        }

        /// <summary>
        /// Depth-first scan: files in the folder first, then each subfolder recursively. A file is
        /// inserted only if no media with the same MD5 exists, so identical content in two places
        /// is stored once. Hashing errors are not caught here and end the scan.
        /// </summary>
        private async Task ScanLocalFile(DirectoryInfo directory)
        {
            foreach (FileInfo file in directory.GetFiles())
            {
                string MD5 = MD5AlgorithmUtil.GetMD5HashCodeFromFile(file.FullName);
                Media? media = _mediumService.CheckExist(MD5);
                if (media == null)
                {
                    // Only path, name and hash are known at this point; the other text fields are
                    // set to empty strings.
                    media = new()
                    {
                        FilePath = file.FullName,
                        MediaName = file.Name,
                        CreateTime = "",
                        Artist = "",
                        EditTime = "",
                        Size = "",
                        Time = "",
                        Type = "",
                        MD5 = MD5,
                    };
                    await _mediumService.InsertAsync(media);
                }
            }
            foreach (var dir in directory.GetDirectories())
            {
                await ScanLocalFile(dir);
            }
        }

        /// <summary>
        /// Being async void, callers cannot await it or catch its exceptions.
        /// </summary>
        public async void MigrateDataAsync()
        {
            var timeSettingRep = serviceProvider.GetRequiredService<IRepository<TaskTimeSetting>>();
            var configRep = serviceProvider.GetRequiredService<IRepository<TaskConfig>>();
            var timeTaskService = serviceProvider.GetRequiredService<IRepository<TimeTask>>();
            foreach (var item in timeTaskService.Entities)
            {
                // Only the first setting and first config row per task are used; any other rows
                // with the same TaskId stay.
                var time = timeSettingRep.FirstOrDefault(t => t.TaskId == item.Id);
                var config = configRep.FirstOrDefault(t => t.TaskId == item.Id);
                if (time != null)
                {
                    item.RepeadWeekDays = time.RepeadWeekDays;
                    item.StartTime = time.StartTime;
                    item.StopTime = time.StopTime;
                    item.StartDate = time.StartDate;
                    item.StopDate = time.StopDate;
                    item.TimeLimit = time.TimeLimit;
                    item.NotContinue = time.NotContinue;
                    item.PassHoliday = time.PassHoliday;
                    await timeSettingRep.DeleteAsync(time);
                }
                if (config != null)
                {
                    item.Freeze = config.Freeze;
                    item.OnlyControlPower = config.OnlyControlPower;
                    item.PowerOffTime = config.PowerOffTime;
                    item.PowerOnTime = config.PowerOnTime;
                    item.Volume = config.Volume;
                    item.Ramdon = config.Ramdon;
                    item.Priority = config.Priority;
                    await configRep.DeleteAsync(config);
                }
            }
            // The copied fields are persisted by this single save after the loop.
            await timeTaskService.SaveNowAsync();
        }
    }
}

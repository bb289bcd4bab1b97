/*
 * Runs scheduled tasks for the host's lifetime. It first retries TaskRunner.InitTimeTaskNodes once
 * a second until a call completes without throwing. After that it calls
 * TaskRunner.RunLatestTaskList with a two-minute window once a second, logging any failure and
 * carrying on.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using Swan.IPACS.Command.Controller.Tasks;
using Swan.IPCAS.Server.Core.Utils;
using Swan.IPCAS.Server.Services;
using Swan.IPCAS.Server.Services.Network;
using Microsoft.Extensions.DependencyInjection;
using Swan.IPCAS.Server.Services.Terms;
using Swan.IPCAS.Server.Database.Entitys.Terms;

namespace Swan.IPCAS.Command.Controller.Worker
{
    /// <summary>
    /// 开始执行定时任务
    /// </summary>
    public class RunTimeTaskController : BackgroundService
    {
        private readonly ILogger<RunTimeTaskController> logger;
        private readonly IServiceScopeFactory scopeFactory;

        public RunTimeTaskController(ILogger<RunTimeTaskController> logger, IServiceScopeFactory scopeFactory)
        {
            this.logger = logger;
            this.scopeFactory = scopeFactory;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (true)
            {
                try
                {
                    TaskRunner.InitTimeTaskNodes();
                    break;
                }
                catch
                {
                    // Initialisation errors are swallowed, so startup waits instead of failing. If
                    // the host stops during this delay, the delay throws and the service ends
                    // before any task runs.
                    await Task.Delay(1000, stoppingToken);
                }
            }
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // A failure in one round is logged by the catch below and does not stop the
                    // next round a second later.
                    TaskRunner.RunLatestTaskList(TimeSpan.FromMinutes(2));
                }
                catch (Exception e)
                {
                    logger.LogError(e, "执行定时任务出错");
                }
                await Task.Delay(1000, stoppingToken);
            }
        }
    }
}

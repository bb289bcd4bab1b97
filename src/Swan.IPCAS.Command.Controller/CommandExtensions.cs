/*
 * Registers the command layer with dependency injection: twelve scoped IBaseController
 * implementations, three scoped IOnDemandService implementations, a singleton PlayTaskService and
 * five hosted services. TCPCommandListener resolves every IBaseController and hands each received
 * frame to them, so adding a controller here is enough for it to receive TCP commands.
 */
using Microsoft.Extensions.DependencyInjection;

using Swan.IPACS.Command.Controller.Impl;
using Swan.IPACS.Command.Controller.Interface;
using Swan.IPACS.Command.Controller.OnDemand;
using Swan.IPACS.Command.Controller.PlayService;
using Swan.IPCAS.Command.Controller.Impl;
using Swan.IPCAS.Command.Controller.Worker;

namespace Swan.IPCAS.Command.Controller
{
    public static class CommandExtensions
    {
        /// <summary>
        /// Call this once per service collection. AddScoped appends rather than replaces, so a
        /// second call registers each controller twice, and the listener would then subscribe both
        /// copies and deliver every frame to each of them.
        /// </summary>
        public static void AddCommandService(this IServiceCollection services)
        {
            services.AddScoped<IBaseController, AreaGroupController>();
            services.AddScoped<IBaseController, HeartbeatPacketController>();
            services.AddScoped<IBaseController, ResponseController>();
            services.AddScoped<IBaseController, IDCoddingController>();
            services.AddScoped<IBaseController, ConfigController>();
            services.AddScoped<IBaseController, OnlineStatusController>();
            services.AddScoped<IBaseController, DetectionController>();
            services.AddScoped<IBaseController, SMSController>();
            services.AddScoped<IBaseController, SpeakControlController>();
            services.AddScoped<IBaseController, OnDemandController>();
            services.AddScoped<IBaseController, AlarmController>();
            services.AddScoped<IBaseController, TriggerController>();
            services.AddSingleton<PlayTaskService>();

            services.AddScoped<IOnDemandService, OnDemandPlayService>();
            services.AddScoped<IOnDemandService, OnDemandTermListService>();
            services.AddScoped<IOnDemandService, OnDemandMusicListServie>();

            //后台服务监听UDP端口接收数据
            services.AddHostedService<UDPCommandListener>();
            services.AddHostedService<TCPCommandListener>();
            // The generic host calls StartAsync on hosted services in the order they are
            // registered, so both listeners are started before SystemInitialize and
            // ServerEnumWorker.
            services.AddHostedService<SystemInitialize>();
            services.AddHostedService<RunTimeTaskController>();
            services.AddHostedService<ServerEnumWorker>();
        }
    }
}

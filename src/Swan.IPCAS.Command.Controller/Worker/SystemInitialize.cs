/*
 * Scans for terminals once at startup. For ten seconds after ExecuteAsync begins, it sends an
 * enumeration command every 500 ms to a multicast endpoint through ISocketService, then finishes.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using Swan.IPCAS.Command;
using Swan.IPCAS.Server.Core.Utils;
using Swan.IPCAS.Server.Services;
using Swan.IPCAS.Server.Services.Network;

using System.Buffers.Binary;
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Swan.IPCAS.Server.Services.Terms;

namespace Swan.IPCAS.Command.Controller.Worker
{
    /// <summary>
    /// 系统开机
    /// </summary>
    public class SystemInitialize : BackgroundService
    {
        private readonly ILogger<SystemInitialize> _logger;
        private int? port;
        private string iPAddress;
        private ConfigurantionHandler configuration;
        private readonly IServiceProvider serviceProvider;
        private ISocketService socketService;
        private IPEndPoint iPEndPoint;
        public SystemInitialize(ILogger<SystemInitialize> logger, ConfigurantionHandler config, IServiceProvider serviceProvider)
        {
            configuration = config;
            this.serviceProvider = serviceProvider.CreateScope().ServiceProvider;
            // The socket service comes from a scope created here and kept for the service's
            // lifetime. GetService returns null if ISocketService is not registered.
            socketService = this.serviceProvider.GetService<ISocketService>();
            port = configuration.CommandMulticastPort == null ? null : Convert.ToInt32(configuration.CommandMulticastPort);
            iPAddress = configuration.MulticastAddress;
            iPEndPoint = new IPEndPoint(IPAddress.Parse(iPAddress ?? "224.1.1.1"), port ?? 10002);
            _logger = logger;
        }

        /// <summary>
        /// 开机自枚枚举响应
        /// 收到响应后，开机自枚举 5秒结束 可在远程设置修改
        /// 终端自枚举时间 终端收到开机自枚举命令后5秒内发多次 设备名：设备序列号\0；IP地址：控制台IP地址: 端口号\r\n字符串
        /// </summary>
        /// <param name="stoppingToken"></param>
        /// <returns></returns>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            byte[] message = ConfigBuilder.EnumCmd(HeadType.HostToTerm, 0, 0xffff, 0);
            int count = 0;
            DateTime time = DateTime.Now;
            _logger.LogDebug("开机完成。");
            _logger.LogDebug("开始扫描终端。");
            // The elapsed time is checked before each delay, so the first send comes after 500 ms
            // and about twenty are sent in all. Cancellation during a delay throws and ends the
            // scan early.
            while (!stoppingToken.IsCancellationRequested && (DateTime.Now - time).TotalSeconds < 10)
            {
                await Task.Delay(500, stoppingToken);
                socketService.MultiNetworkCard(message, iPEndPoint);
                _logger.LogDebug($"自枚举第{++count}次。");
            }
            _logger.LogDebug("终端自枚举结束");
        }
    }
}

/*
 * Hosted background service that listens on a UDP port for terminal messages and passes each HPBCP
 * message to every registered IBaseController in turn. The controllers are resolved once, at
 * construction, and reused for every datagram. The port comes from ConfigurantionHandler, with
 * 10001 as the fallback.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using Swan.IPACS.Command.Controller.Interface;
using Swan.IPCAS.Command;
using Swan.IPCAS.Server.Core.Utils;

using System.Net.Sockets;

namespace Swan.IPCAS.Command.Controller.Worker
{
    /// <summary>
    /// 后台服务监听UDP端口接收终端指令
    /// </summary>
    public class UDPCommandListener : BackgroundService
    {
        private readonly ILogger<UDPCommandListener> _logger;
        private readonly List<IBaseController> controllers;
        private int port;//监听的端口从配置信息获得

        public UDPCommandListener(ILogger<UDPCommandListener> logger, ConfigurantionHandler config, IServiceScopeFactory serviceScopeFactory)
        {
            _logger = logger;
            port = 10001;
            // The controllers come from a new scope that this class does not dispose, and the same
            // instances then handle every datagram.
            controllers = serviceScopeFactory.CreateScope().ServiceProvider.GetServices<IBaseController>().ToList();
            try
            {
                // If the conversion throws, the default 10001 set above stays in effect.
                port = Convert.ToInt32(config.CommandRecivePort);
                _logger.LogDebug($"读取设置文件成功，使用{port}端口监听");
            }
            catch
            {
                _logger.LogError($"读取设置文件出错，使用默认端口{port}监听");
            }
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            using UdpClient udpClient = new UdpClient(port);
            // The loop ends on host shutdown, either through this check or through the
            // OperationCanceledException from ReceiveAsync.
            while (!stoppingToken.IsCancellationRequested)
            {
                UdpReceiveResult result;
                try
                {
                    result = await udpClient.ReceiveAsync(stoppingToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception e)
                {
                    //终端端口不可达等错误，继续接收
                    _logger.LogDebug(e.Message);
                    continue;
                }
                // Datagrams that are not HPBCP are dropped before any controller sees them.
                if (!CommandHandler.IsHPBCP(result.Buffer))
                    continue;
                //交给所有控制器处理，一个出错不影响其他
                foreach (IBaseController controller in controllers)
                {
                    try
                    {
                        // Handlers are called synchronously. An async void handler such as
                        // TriggerController's returns at its first await, so exceptions after that
                        // point never reach this catch.
                        controller.CommandReciveHandler(result.RemoteEndPoint, new CommandReciveEventArgs(result.Buffer));
                    }
                    catch (Exception e)
                    {
                        _logger.LogError(e.Message);
                    }
                }
            }
        }
    }
}

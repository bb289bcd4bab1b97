/*
 * Keeps announcing the server to terminals. The constructor reads ports and the address from
 * ConfigurantionHandler and substitutes defaults for zero ports. ExecuteAsync then sends, every
 * five seconds until stopped, an enumeration command carrying the gRPC port to one endpoint. On
 * the first three rounds only, it also sends a plain enumeration scan to a second endpoint.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using Swan.IPACS.Command.Controller.Tasks;
using Swan.IPCAS.Command;
using Swan.IPCAS.Server.Core.Utils;
using Swan.IPCAS.Server.Services;
using Swan.IPCAS.Server.Services.Network;

using System.Buffers.Binary;
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Swan.IPCAS.Server.Services.Terms;
using System;
using Swan.IPCAS.Server.Services.Config;
using Swan.IPCAS.Server.Database.Entitys;
using Furion;
using Swan.IPCAS.Server.Database.Entitys.Terms;
using System.Text.Json;
using Swan.IPACS.Command.Controller.OnDemand;
using System.Threading;

namespace Swan.IPCAS.Command.Controller.Worker
{
    public class ServerEnumWorker:BackgroundService
    {
        private readonly ILogger<ServerEnumWorker> _logger;
        private int commandServerEnumPort;
        private int commandSendPort;
        private int grpcPort;
        private string iPAddress;
        private ConfigurantionHandler configuration;
        private readonly IServiceProvider serviceProvider;
        private IPEndPoint iPEndPoint;
        private IPEndPoint enumEndPoint;

        public ServerEnumWorker(ILogger<ServerEnumWorker> logger, ConfigurantionHandler config, IServiceProvider serviceProvider)
        {
            configuration = config;
            // This scope is kept for the worker's whole lifetime, so scoped services resolved from
            // it, such as IBaseConfService, live as long as the worker.
            this.serviceProvider = serviceProvider.CreateScope().ServiceProvider;
            commandServerEnumPort = Convert.ToInt32(configuration.CommandServerEnumPort);
            commandSendPort = Convert.ToInt32(configuration.CommandSendPort);
            grpcPort = Convert.ToInt32(configuration.GrpcPort);
            iPAddress = configuration.MulticastAddress;
            iPEndPoint = new IPEndPoint(IPAddress.Parse(iPAddress ?? "255.255.255.255"), commandServerEnumPort == 0 ? 10003 : commandServerEnumPort);
            enumEndPoint = new IPEndPoint(IPAddress.Parse(iPAddress ?? "224.1.1.1"), commandSendPort == 0 ? 50912 : commandSendPort);
            _logger = logger;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            var confService = serviceProvider.GetRequiredService<IBaseConfService>();
            // The two frames differ only in the last argument: the announce carries grpcPort,
            // while the scan passes 0.
            byte[] message = ConfigBuilder.EnumCmd(HeadType.HostToTerm, 0, 0xffff, grpcPort);
            byte[] scanMsg = ConfigBuilder.EnumCmd(HeadType.HostToTerm, 0, 0xffff, 0);
            int count = 0;
            _logger.LogInformation("开机完成。");
            while (!stoppingToken.IsCancellationRequested)
            {
                ISocketService socketService = App.GetRequiredService<ISocketService>();
                socketService.MultiNetworkCard(message, iPEndPoint);
                if (count < 3)
                {
                    socketService.MultiNetworkCard(scanMsg, enumEndPoint);
                    count++;
                }
                // No cancellation token is passed here, so on shutdown the current delay, up to
                // five seconds, runs out before the loop sees the request.
                await Task.Delay(5 * 1000);
            }
        }
    }
}

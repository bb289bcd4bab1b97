/*
 * Accepts TCP connections from terminals and passes each received frame to every registered
 * IBaseController. ExecuteAsync runs a blocking accept loop on a pool thread, caches each client
 * under "tcp" plus its IP, and starts a long-running Recive per connection. Recive binds the
 * client to a terminal in ConnectionPool when an identification frame arrives, and raises
 * commandReciveEvent for frames that CommandHandler.IsHPBCP accepts. A failed or closed read
 * closes the client and removes its cache entry.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using Furion;

using Swan.IPACS.Command.Controller.Interface;
using Swan.IPCAS.Command;
using Swan.IPCAS.Server.Core.Utils;
using Swan.IPCAS.Server.Database.Entitys.Terms;
using Swan.IPCAS.Server.Services.Network;
using Swan.IPCAS.Server.Services.Terms;

using System.Net;
using System.Net.Sockets;

namespace Swan.IPCAS.Command.Controller.Worker
{
    public delegate void CommandReciveEvent(IPEndPoint iPEndPoint, CommandReciveEventArgs e);
    public class TCPCommandListener : BackgroundService
    {
        private readonly ILogger<TCPCommandListener> _logger;
        public ConfigurantionHandler Configuration;
        private readonly IMemoryCache memoryCache;
        private readonly IServiceProvider serviceProvider;
        private TcpListener listener;
        private int port;//监听的端口也可以从配置信息获得
        public string ListenerType = "TCP";

        public TCPCommandListener(ILogger<TCPCommandListener> logger, ConfigurantionHandler config, IMemoryCache memoryCache, IServiceProvider serviceProvider, IServiceScopeFactory serviceScopeFactory)
        {
            Configuration = config;
            this.memoryCache = memoryCache;
            this.serviceProvider = serviceProvider;
            _logger = logger;
            port = 10001;
            // Controllers are resolved once and subscribed in registration order. The same
            // instances therefore serve all connections and are invoked in the order
            // CommandExtensions lists them.
            var controllers = serviceScopeFactory.CreateScope().ServiceProvider.GetServices<IBaseController>();
            foreach (var controller in controllers)
            {
                commandReciveEvent += controller.CommandReciveHandler;
            }
            try
            {
                // The configured port replaces the default 10001 only if the conversion succeeds.
                // If it throws, the default stays and the error is logged.
                port = Convert.ToInt32(config.CommandRecivePort);
                _logger.LogDebug($"读取设置文件成功，使用{port}端口监听");
            }
            catch
            {
                _logger.LogError($"读取设置文件出错，使用默认端口{port}监听");
            }
            listener = new TcpListener(IPAddress.Any, port);
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            await Task.Run(() =>
            {
                listener.Start();
                // Stopping the listener makes the blocking AcceptTcpClient throw, which ends the
                // wait. The catch below then skips logging because cancellation was requested.
                using var registration = stoppingToken.Register(() => listener.Stop()); //停止时中断阻塞的 Accept
                while (!stoppingToken.IsCancellationRequested)
                {
                    uint dummy = 0;
                    // Keep-alive settings as three 4-byte values: on flag 1, 5000 ms idle before
                    // the first probe, and 5000 ms between probes. They are applied only on
                    // Windows.
                    byte[] inOptionValues = new byte[System.Runtime.InteropServices.Marshal.SizeOf(dummy) * 3];
                    BitConverter.GetBytes(1).CopyTo(inOptionValues, 0);          //是否启用Keep-Alive
                    BitConverter.GetBytes(5000).CopyTo(inOptionValues, System.Runtime.InteropServices.Marshal.SizeOf(dummy));//多长时间没有数据开始发送保活信号
                    BitConverter.GetBytes(5000).CopyTo(inOptionValues, System.Runtime.InteropServices.Marshal.SizeOf(dummy) * 2);//发送保活信号的间隔时间
                    try
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        if (client != null)
                        {
                            client.NoDelay = true; //立马推送消息 不合并tcp包
                            if (OperatingSystem.IsWindows())
                                client.Client.IOControl(IOControlCode.KeepAliveValues, inOptionValues, null);
                            IPEndPoint? iPEndPoint = (IPEndPoint?)client?.Client?.RemoteEndPoint;
                            // The key uses the IP address only, so a second connection from the
                            // same address replaces the earlier entry.
                            memoryCache.Set("tcp" + iPEndPoint?.Address.ToString(), client);
                            var remoteAddress = client?.Client?.RemoteEndPoint?.ToString();
                            _logger.LogDebug("客户端【" + remoteAddress + "】连接成功,开始接收信息。");
                            // LongRunning gives each connection its own thread, because Recive
                            // blocks on Receive and never awaits.
                            _ = Task.Factory.StartNew(() => Recive(client, stoppingToken), TaskCreationOptions.LongRunning);
                        }
                    }
                    catch (Exception e)
                    {
                        if (!stoppingToken.IsCancellationRequested)
                            _logger.LogError(e.Message);
                    }
                }
                listener.Stop();
            });
        }

        private Task Recive(TcpClient client, CancellationToken ct)
        {
            TermLinkInfo? termLinkInfo = null;
            if (client?.Client?.RemoteEndPoint == null)
                throw new ArgumentNullException();
            IPEndPoint ipEndPoint = (IPEndPoint)client.Client.RemoteEndPoint;
            ConnectionPool connectionPool = ConnectionPool.GetInstance();
            using IServiceScope scope = serviceProvider.CreateScope();
            ITermService termService = scope.ServiceProvider.GetRequiredService<ITermService>();
            int idAddress = 0;
            while (!ct.IsCancellationRequested)
            {
                byte[] buffer = new byte[1024];
                try
                {
                    // Each Receive is handled as one complete message of at most 1024 bytes. A
                    // zero-byte read means the peer closed, and it is turned into an exception so
                    // the catch below closes and uncaches the connection.
                    int recv = client.Client.Receive(buffer);
                    if (recv == 0)
                        throw new SocketException((int)SocketError.ConnectionReset);
                    Array.Resize(ref buffer, recv);
                    PrintByteMessage(buffer, ipEndPoint);
                    // Identification frame: exactly six bytes starting 0xF0 0x0F, with the
                    // terminal id big-endian in bytes 2 and 3. For example, 0x01, 0x2C gives
                    // 1*256+44 = 300. The client is bound only if a Term with that IdAddress
                    // exists.
                    if (buffer.Length == 6 && buffer[0] == 0xF0 && buffer[1] == 0x0F)
                    {
                        idAddress = buffer[2] * 256 + buffer[3];
                        Term? term = termService.Terms.FirstOrDefault(t => t.IdAddress == idAddress);
                        if (term != null)
                        {
                            connectionPool.Add(term);
                            termLinkInfo = connectionPool.GetTermLinkInfoById(idAddress);
                            termLinkInfo?.SetTCPClient(client);
                        }
                    }
                    else if (App.HostEnvironment.IsDevelopment())
                    {
                        // In the development environment, other frames add the bare client to the
                        // pool. A six-byte identification frame never reaches this branch, even
                        // when no term matches.
                        connectionPool.Add(client);
                    }
                    // The identification frame is tested here as well, so it is also dispatched if
                    // it passes IsHPBCP.
                    if (CommandHandler.IsHPBCP(buffer))
                    {
                        CommandReciveEventSender(new IPEndPoint(ipEndPoint.Address, ipEndPoint.Port), buffer);
                    }
                }
                catch (Exception e)
                {
                    _logger.LogError(e.Message);
                    client.Close();
                    memoryCache.Remove("tcp" + ipEndPoint.Address.ToString());
                    _logger.LogDebug("连接已关闭");
                    _logger.LogDebug(e.Message);
                    break;
                }
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// 接收指令的事件
        /// 可以被订阅
        /// </summary>
        public event CommandReciveEvent commandReciveEvent;

        /// <summary>
        /// 指令简体
        /// 可以将消息传递给监听器中所有订阅了改事件的方法
        /// </summary>
        /// <param name="message"></param>
        private void CommandReciveEventSender(IPEndPoint iPEndPoint, byte[] message)
        {
            // The event is null when no controller subscribed. Otherwise the handlers run one
            // after another on the calling receive thread, and an exception from any of them
            // reaches Recive's catch and closes the connection.
            if (commandReciveEvent != null)
            {
                CommandReciveEventArgs args = new CommandReciveEventArgs(message);
                commandReciveEvent.Invoke(iPEndPoint, args);
            }
        }

        /// <summary>
        /// 释放资源
        /// 在停止应用程序以及关闭控制台时需要将应用释放掉
        /// </summary>
        public override void Dispose()
        {
            _logger.LogDebug("服务器关闭");
            listener.Stop();
            base.Dispose();
        }

        private void PrintByteMessage(byte[] message, IPEndPoint iPEndPoint)
        {
            string[] data = new string[message.Length];
            for (int i = 0; i < message.Length; i++)
            {
                // Each byte becomes two uppercase hex digits, so 15 gives "0F". The frame is then
                // logged at Debug level as a comma-separated list.
                data[i] = Convert.ToString(message[i], 16).PadLeft(2, '0').ToUpper();
            }
            _logger.LogDebug($"{DateTime.Now}收到来自{iPEndPoint} TCP消息内容：{string.Join(", ", data)}。");
        }
    }
}

/*
 * Sends UDP datagrams out of every active IPv4 interface by keeping one UdpClient bound to each
 * local address. The constructor starts a background loop that rescans the interfaces every five
 * seconds. The loop closes clients whose address has disappeared and binds a new client on a
 * random port from 50000 to 59999 for each new address. MulticastCommand sends to the configured
 * endpoint, and MultiNetworkCard sends to an endpoint the caller supplies. Dispose cancels the
 * loop and closes all clients.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System;
using Swan.IPCAS.Server.Core.Utils;

namespace Swan.IPCAS.Server.Services.Network
{
    /// <summary>
    /// Udp服务
    /// </summary>
    public class UdpService : ISocketService, IDisposable
    {
        /// <summary>
        /// 发送多播的地址
        /// </summary>
        private IPEndPoint MulticashIP;
        /// <summary>
        /// 记录多播Client，以保证有多张网卡时，可以针对多个多播网卡进行发送。防止自动选择导致网络不可达。
        /// </summary>
        private ConcurrentDictionary<string, UdpClient> MulticashClients = new ConcurrentDictionary<string, UdpClient>();
        CancellationTokenSource? cts;

        List<int> ports=new List<int>();
        private DateTime time;
        public UdpService(ConfigurantionHandler configuration)
        {
            time = DateTime.Now;
            int? sendPort = Convert.ToInt32(configuration.CommandSendPort);
            string multicastAddress = configuration.MulticastAddress;
            cts = new CancellationTokenSource();
            // ClientsHandler runs its first scan synchronously up to its first await, so clients
            // for the interfaces present at startup are bound before the constructor continues,
            // apart from any bind that fails.
            ClientsHandler(cts);
            this.MulticashIP = new IPEndPoint(IPAddress.Parse(multicastAddress ?? "255.255.255.255"), sendPort ?? 50912);
        }

        /// <summary>
        /// 向多网卡发送广播
        /// </summary>
        /// <param name="message"></param>
        /// <param name="iPEndPoint"></param>
        public void MultiNetworkCard(byte[] message, IPEndPoint iPEndPoint)
        {
            if (MulticashClients == null) return;
            //向多网卡地址发送广播
            MulticashClients.Values.ToList()?.ForEach(item =>
            {
                var ipe = (IPEndPoint?)item.Client.LocalEndPoint;
                var ip = ipe?.Address.ToString();
                // Each client sends from its own bound local address, so every active interface
                // gets a copy. SendAsync is not awaited, so send errors are not observed here.
                item.SendAsync(message, message.Length, iPEndPoint);
            });
        }

        public void MulticastCommand(byte[] message)
        {
            MulticashClients.Values.ToList().ForEach(item =>
            {
                item.SendAsync(message, message.Length, MulticashIP);
            });
        }

        public void Dispose()
        {
            cts?.Cancel();
            MulticashClients.Values.ToList().ForEach(item =>
            {
                item?.Close();
                item?.Dispose();
            });
        }

        private void CreateMulticastClients()
        {
            var ips = GetNetWorkInfo();
            //初始端口
            int port = 50913;
            //创建
            foreach (var ip in ips)
            {
                while (true)
                {
                    try
                    {
                        IPEndPoint iPEndPoint = new IPEndPoint(IPAddress.Parse(ip), port++);
                        var client = new UdpClient(iPEndPoint);
                        this.MulticashClients[ip] = client;
                        break;
                    }
                    catch
                    {
                    }
                }
            }
        }

        //创建本地监听服务
        //监听本地网卡是否变化
        private async void ClientsHandler(CancellationTokenSource cts)
        {
            //监听本地网卡变化
            while (!cts.IsCancellationRequested)
            {
                var ipAddreses = GetNetWorkInfo();

                // Enumerating a ConcurrentDictionary while removing entries from it does not
                // throw.
                foreach(var pair in MulticashClients)
                {
                    if (!ipAddreses.Contains(pair.Key))
                    {
                        //移除本地已不存在的网卡对应的链接
                        var client = MulticashClients[pair.Key];
                        var endpoint = (IPEndPoint?)client.Client.LocalEndPoint;
                        if (endpoint != null)
                        {
                            int port = endpoint.Port;
                            // Frees the port number so a later allocation can pick it again.
                            ports.Remove(port);
                        }
                        client.Close();
                        MulticashClients.TryRemove(pair.Key, out _);
                    }
                }

                //分配端口
                foreach (var ipAddress in ipAddreses)
                {
                    try
                    {
                        _ = MulticashClients.TryGetValue(ipAddress, out var client);
                        if (client != null)
                        {
                            // Addresses that already have a client are left unchanged.
                            continue;
                        }

                        int port = 50913;
                        //查找端口
                        do
                        {
                            // Picks random ports in [50000, 60000) until it finds one not recorded
                            // in ports. That list holds only ports this service took, so the bind
                            // can still fail if another program holds the port. The exception is
                            // swallowed, and the address is tried again on the next pass five
                            // seconds later.
                            port = new Random().Next(50000, 60000);
                        } while (ports.Contains(port)); //跳出当且仅当port不在端口集合中。说明端口可用

                        //新端口存储起来
                        ports.Add(port);
                        //创建新UdpClient 进行网卡多播地址
                        var ip = new IPEndPoint(IPAddress.Parse(ipAddress), port);
                        client = new UdpClient(ip);
                        // 网卡信息保存起来
                        MulticashClients[ipAddress] = client;
                    }
                    catch
                    {

                    }
                }


                // Sets the five-second interval at which interface changes are noticed.
                await Task.Delay(5000);
            }
        }

        private List<string> GetNetWorkInfo()
        {
            List<string> result = new List<string>();

            //获取全部本机IP相关信息
            var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
            //遍历
            foreach (var networkInterface in networkInterfaces)
            {
                var proper = networkInterface.GetIPProperties();
                var addreses = proper.UnicastAddresses;
                foreach (var ip in addreses)
                {
                    if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        //如果是ipv4地址
                        var str = ip.Address.ToString();
                        //如果为本机地址
                        if (str == "127.0.0.1")//127.0.0.1为保留地址，指代本机IP地址
                            continue;
                        if (networkInterface.OperationalStatus == OperationalStatus.Up)
                        {
                            result.Add(str);
                        }
                    }
                }
            }
            return result;
        }
    }

    /// <summary>
    /// Bundles a datagram buffer, a byte count and an endpoint.
    /// </summary>
    public class UdpMessage
    {
        public UdpMessage(byte[] data, int count, IPEndPoint iPEndPoint)
        {
            Data = data;
            Count = count;
            IPEndPoint = iPEndPoint;
        }

        public byte[] Data { get; set; }
        public int Count { get; set; }
        public IPEndPoint IPEndPoint { get; set; }
    }
}

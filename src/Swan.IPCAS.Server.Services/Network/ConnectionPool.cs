/*
 * Keeps the in-memory list of terminal links and routes outgoing data to them. Links come either
 * from database Term entities, which get a UDP socket, or from accepted TcpClients, and are looked
 * up by Term.IdAddress under a lock on the list itself. Senders resolve their targets through
 * GetLinks, which returns all links, links whose IdAddress is listed, or links whose group id is
 * listed. They then either send at once through TermLinkInfo.Send, subject to its priority gate,
 * or queue bytes with CommandEnqueue for the link's background sender. A separate shared UdpClient
 * handles one-off sends to arbitrary endpoints.
 */
using Furion;
using Furion.DatabaseAccessor;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Swan.IPCAS.Protobuf;
using Swan.IPCAS.Server.Database.Entitys.Terms;
using Swan.IPCAS.Server.Services.Terms;
using System.Linq;
using Swan.IPCAS.Command;
using Swan.IPCAS.Server.Database.Entitys.GroupArea;
using System.Net.Sockets;
using System.Net;


namespace Swan.IPCAS.Server.Services.Network
{
    /// <summary>
    /// 终端连接池
    /// </summary>
    public class ConnectionPool
    {
        #region 属性/字段
        /// <summary>
        /// Caches the instance after resolving it from the Furion container on first use; whether
        /// it matches instances injected elsewhere depends on the container registration.
        /// </summary>
        public static ConnectionPool GetInstance()
        {
            if (Instance != null) return Instance;
            else return Instance = App.GetRequiredService<ConnectionPool>();
        }

        private static ConnectionPool? Instance;

        private readonly ILogger<ConnectionPool> logger;

        /// <summary>
        /// 终端服务依赖
        /// </summary>
        private readonly IServiceScopeFactory scopeFactory;

        /// <summary>
        /// UDP客户端
        /// </summary>
        private readonly UdpClient udpClient;

        /// <summary>
        /// 终端链接信息列表
        /// </summary>
        private readonly List<TermLinkInfo> linkInfos;
        #endregion

        #region 构造函数
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="scopeFactory"></param>
        public ConnectionPool(ILogger<ConnectionPool> logger, IServiceScopeFactory scopeFactory)
        {
            this.logger = logger;
            this.scopeFactory = scopeFactory;
            // One unbound UdpClient used only by SendCommand(byte[], IPEndPoint); the operating
            // system assigns its local port on the first send.
            udpClient = new UdpClient();
            // The list is also its own lock object, so the methods below lock on it before reading
            // or changing it.
            linkInfos = new List<TermLinkInfo>();
        }
        #endregion

        /// <summary>
        /// 获取终端链接信息
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public TermLinkInfo? GetTermLinkInfoById(int id)
        {
            // Returns the first link with this IdAddress, or null. TCP-only links added by
            // Add(TcpClient) carry a placeholder Term with IdAddress 0, so a lookup of 0 can
            // return one of them.
            lock (linkInfos) return linkInfos.FirstOrDefault(i => i.Term.IdAddress == id);
        }

        /// <summary>
        /// 根据TCP远程终端IP信息获取连接
        /// </summary>
        /// <param name="iPEndPoint"></param>
        /// <returns></returns>
        public TermLinkInfo? GetTermLinkInfoByTcp(IPEndPoint iPEndPoint)
        {
            try
            {
                lock (linkInfos) return linkInfos.FirstOrDefault(i => i.TcpClient?.Client?.RemoteEndPoint?.ToString() == iPEndPoint.ToString());
            }
            catch(Exception e)
            {
                logger.LogError(e.Message);
                return null;
            }
        }

        /// <summary>
        /// 移除连接
        /// </summary>
        /// <param name="idAddress"></param>
        public void Remove(int idAddress)
        {
            lock (linkInfos)
            {
                var link = linkInfos.FirstOrDefault(i => i.Term.IdAddress == idAddress);
                if (link != null)
                {
                    // Dispose stops the link's background loops, releases its sockets and clears
                    // its pending commands before the link is removed from the list.
                    link.Dispose();
                    linkInfos.Remove(link);
                }
            }
        }

        /// <summary>
        /// 添加连接
        /// </summary>
        /// <param name="term"></param>
        public void Add(Term term)
        {
            lock (linkInfos)
            {
                var link = linkInfos.FirstOrDefault(i => i.Term.IdAddress == term.IdAddress);
                // If a link with this IdAddress already exists, it is kept and the new Term is
                // ignored; Update is the way to refresh it.
                if (link != null) return;

                // The Term constructor starts the link's priority-decay and command-draining
                // loops. SetUDPClient gives the link the socket Send uses to reach
                // Term.IPAddress:Port.
                var linkinfo = new TermLinkInfo(term);
                linkinfo.SetUDPClient();
                linkInfos.Add(linkinfo);
            }
        }

        /// <summary>
        /// 更新终端信息
        /// </summary>
        /// <param name="term"></param>
        public void Update(Term term)
        {
            lock (linkInfos)
            {
                var link = linkInfos.FirstOrDefault(i => i.Term.IdAddress == term.IdAddress);

                // Only the Term reference is replaced; the socket, the command queue and the
                // priority state stay as they are.
                link?.UpdateTerm(term);
            }
        }

        /// <summary>
        /// 发送报警指令
        /// </summary>
        /// <param name="sourceId"></param>
        public void StartAlarm(int sourceId, TargetType targetType = TargetType.All, List<int>? idAddressesOrChannels = null)
        {
            // Alarm bytes are queued with usePriority false, so the background sender skips the
            // priority gate that can drop streamed data.
            var data = AlarmBuilder.StartAlarmCmd(sourceId);//报警指令

            var terms = GetLinks(targetType, idAddressesOrChannels);

            foreach (var item in terms)
            {
                // The terminal that raised the alarm is skipped. For example, sourceId 12 alarms
                // every matched link except terminal 12.
                if (item.Term.IdAddress == sourceId) continue;
                item.CommandEnqueue(data, 0, false);
            }
        }

        /// <summary>
        /// 停止报警
        /// </summary>
        /// <param name="target"></param>
        public void StopAlarm(TargetType target = TargetType.All, List<int>? idAddressesOrChannels = null)
        {
            var termlinks = GetLinks(target, idAddressesOrChannels);

            // Unlike StartAlarm, no link is excluded, so any terminal that raised the alarm is
            // stopped as well.
            var data = AlarmBuilder.StopAlarmCmd();//停止报警指令

            foreach (var item in termlinks)
            {
                item.CommandEnqueue(data, 0, false);
            }
        }

        /// <summary>
        /// 获取查询到的终端链接信息
        /// </summary>
        /// <param name="terms"></param>
        /// <returns></returns>
        public List<TermLinkInfo> GetTermLinkInfos(List<Term> terms)
        {
            // Terms without a live link are skipped, so the result can be shorter than the input.
            // Each lookup takes the lock separately.
            var reuslt = new List<TermLinkInfo>();
            foreach (Term t in terms)
            {
                var info = GetTermLinkInfoById(t.IdAddress);
                if (info != null)
                    reuslt.Add(info);
            }
            return reuslt;
        }

        /// <summary>
        /// 获取链接
        /// </summary>
        /// <param name="target"></param>
        /// <param name="idAddressesOrGroupIds"></param>
        /// <returns></returns>
        private List<TermLinkInfo> GetLinks(TargetType target, List<int>? idAddressesOrGroupIds)
        {
            //广播
            if (idAddressesOrGroupIds == null)
            {
                // A null list selects every link whatever the target type. A copy is returned so
                // callers can iterate without holding the lock.
                lock (linkInfos) return linkInfos.ToList();
            }
            //具体终端
            else
            {
                List<TermLinkInfo> terms = new List<TermLinkInfo>();
                try
                {
                    // Targets matches Term.IdAddress. Groups matches Term.Group.Id and skips terms
                    // without a group. Any other TargetType returns all links. For example, Groups
                    // with [3] returns the links whose terms belong to group 3.
                    if (target == TargetType.Targets)
                    {
                        lock (linkInfos) terms.AddRange(linkInfos.Where(l => idAddressesOrGroupIds.Contains(l.Term.IdAddress)));

                    }
                    else if (target == TargetType.Groups)
                    {
                        // Where is lazy, so this filter is evaluated when AddRange enumerates it
                        // inside the lock.
                        var groupLinks = linkInfos.Where(l => l.Term.Group != null && idAddressesOrGroupIds.Contains(l.Term.Group.Id));
                        lock (linkInfos) terms.AddRange(groupLinks);
                    }
                    else
                    {
                        lock (linkInfos) return linkInfos.ToList();
                    }
                    return terms;
                }
                catch (Exception e)
                {
                    // Whatever had been collected before the exception is returned, possibly an
                    // empty list.
                    logger.LogError(e.Message);
                    return terms;
                }
            }
        }

        /// <summary>
        /// 发送
        /// </summary>
        /// <param name="message"></param>
        /// <param name="priority"></param>
        /// <param name="targetType"></param>
        /// <param name="idAddressesOrChannels"></param>
        public void Send(byte[] message, int priority, TargetType targetType, List<int> idAddressesOrChannels)
        {
            var terms = GetLinks(targetType, idAddressesOrChannels);
            foreach (var item in terms.ToList())
            {
                // A link whose TCP client has disconnected is removed from the pool and disposed
                // instead of sent to. Links without a TcpClient are sent to directly.
                // TermLinkInfo.Send drops the message if the link currently holds a higher
                // priority.
                if (item.TcpClient != null)
                {
                    if (!item.TcpClient.Connected)
                    {
                        lock (linkInfos) linkInfos.Remove(item);
                        item.Dispose();
                        continue;
                    }
                }
                item.Send(message, priority);
            }
        }

        /// <summary>
        /// Queues the same bytes on every matched link. With usePirority false the background
        /// sender writes them unconditionally; with true the link's priority gate is applied when
        /// the command is dequeued.
        /// </summary>
        public void SendCommand(byte[] message, TargetType targetType, List<int> idAddressesOrChannels, int priority=0, bool usePirority = false)
        {
            var terms = GetLinks(targetType, idAddressesOrChannels);
            foreach (var item in terms)
            {
                item.CommandEnqueue(message, priority, usePirority);
            }
        }

        /// <summary>
        /// Wraps the single value in a one-element list, so with TargetType.Groups it is read as a
        /// group id, and with All every link matches.
        /// </summary>
        public void SendCommand(byte[] message, TargetType targetType, int idAddress, int priority = 0, bool usePirority = false)
        {
            var terms = GetLinks(targetType, new List<int> { idAddress });
            foreach (var item in terms)
            {
                item.CommandEnqueue(message, priority, usePirority);
            }
        }

        /// <summary>
        /// This is async void, so callers cannot await it; send failures are only logged.
        /// </summary>
        public async void SendCommand(byte[] message, IPEndPoint iPEndPoint)
        {
            try
            {
                await udpClient.SendAsync(message, iPEndPoint);
            }
            catch (Exception e)
            {
                logger.LogError(e.Message);
            }
        }

        /// <summary>
        /// For each link whose current priority does not exceed the given one, saves the new Volume
        /// through ITermService (only the Volume column is updated), refreshes the link with the
        /// saved entity and notifies clients. It then queues the volume command, which is gated by
        /// priority again when sent. For example, priority 2 skips a link currently holding
        /// priority 3.
        /// </summary>
        public async void SetVolume(int volume, int priority, TargetType targetType, List<int> idAddressesOrChannels)
        {
            var terms = GetLinks(targetType, idAddressesOrChannels);
            var data = ConfigBuilder.VolConfCmd(HeadType.HostToTerm, volume);
            // The scope is disposed when the method ends, after all awaits, so termService stays
            // usable for the whole loop.
            using var scope = scopeFactory.CreateScope();
            ITermService termService = scope.ServiceProvider.GetService<ITermService>();
            foreach (var item in terms)
            {
                if (priority < item.CurrentPriority) continue;

                if (item.Term != null && termService != null)
                {
                    item.Term.Volume = volume;
                    var result = await termService.UpdateIncludeAsync(item.Term, new[] { "Volume" });
                    if (result != null)
                    {
                        item.UpdateTerm(result);
                        termService.CallClient(ReplyType.Change, result);
                    }

                    // The command is queued whenever termService resolved, even if the update
                    // returned null.
                    item.CommandEnqueue(data,priority);
                }
            }
        }

        public void UpdateAll()
        {
            // Reloads each link's Term with Group, EQ and Intercom included, one query per link.
            // Links whose row is not found keep their old Term.
            var term_service = App.GetService<IRepository<Term>>();

            foreach (var link in GetLinks(TargetType.All, null))
            {
                var newTerm = term_service.Include(t=>t.Group)
                    .Include(T=>T.EQ)
                    .Include(t=>t.Intercom) 
                    .FirstOrDefault(t=>t.Id == link.Term.Id);

                if (newTerm != null)
                link.UpdateTerm(newTerm);
            }
        }

        /// <summary>
        /// 添加TCP链接
        /// </summary>
        /// <param name="client"></param>
        public void Add(TcpClient client)
        {
            // A TCP-only link gets a placeholder Term and no background loops, so commands queued
            // on it are not drained. Its Send writes directly to the TcpClient.
            lock (linkInfos) linkInfos.Add(new TermLinkInfo(client));
            logger.LogDebug("测试终端连接成功。");
        }

        /// <summary>
        /// The field is static, so the five-minute window is shared by every ConnectionPool
        /// instance.
        /// </summary>
        private static DateTime? dbControl;
        public async void DeleteDb()
        {
            // Debounces the call: any call within five minutes of the last accepted one is
            // ignored. An accepted call waits five minutes, then queues one delete-database
            // command on all links. For example, calls at 0:00 and 0:03 produce a single command
            // at about 0:05, and a call at 0:06 schedules another for about 0:11.
            if (dbControl != null && DateTime.Now - dbControl < TimeSpan.FromMinutes(5))
                return;

            dbControl = DateTime.Now;

            await Task.Delay(TimeSpan.FromMinutes(5));

            var data = OnDemandBuilder.DeleteDbCommand();

            var links = GetLinks(TargetType.All, null);

            logger.LogDebug("通知带缓存的终端更新数据库");
            foreach (var item in links)
            {
                // Queued without the priority gate, so a link holding a high priority still
                // receives it.
                item.CommandEnqueue(data, 0, false);
            }
        }
    }
}

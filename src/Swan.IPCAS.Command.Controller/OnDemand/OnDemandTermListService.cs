/*
 * Answers on-demand requests from terminals for lists, counts and names of groups and terms, and
 * sends each reply back to the requesting terminal. HandleMessage passes every incoming message to
 * all handlers. Each handler either checks its own OnDemandFilter predicate or compares the first
 * data byte to a sub-command, and ignores messages that do not match. Replies are built from
 * snapshots of the group and term services that are sorted by name. Groups and online terms are
 * serialised into length-prefixed frames and then sliced into pages, and SendMessages queues the
 * finished messages to the terminal whose id came from the request header.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Swan.IPACS.Command.Controller.OnDemand;
using Swan.IPCAS.Command;
using Swan.IPCAS.Server.Core.Extensions;
using Swan.IPCAS.Server.Core.Objects;
using Swan.IPCAS.Server.Database.Entitys.GroupArea;
using Swan.IPCAS.Server.Database.Entitys.Terms;
using Swan.IPCAS.Server.Services.GroupArea;
using Swan.IPCAS.Server.Services.Network;
using Swan.IPCAS.Server.Services.Terms;
using System.Net;
using System.Net.Sockets;
using System.Text;


namespace Swan.IPACS.Command.Controller.OnDemand;

public class OnDemandTermListService : IOnDemandService
{
    /// <summary>
    /// Typed with OnDemandPlayService as the log category, so this class's entries appear under
    /// that name.
    /// </summary>
    ILogger<OnDemandPlayService> logger;
    IServiceScopeFactory serviceScopeFactory;
    ITermService termService;

    IGroupService groupService;
    /// <summary>
    /// Set after every GroupAndTermList request, whichever branch ran; no other code here reads it.
    /// </summary>
    DateTime? lastTermListTime;
    /// <summary>
    /// Groups have no address of their own, so every group frame carries this one multicast
    /// address, parsed into four bytes.
    /// </summary>
    string multicastIp = "224.1.1.1";
    public OnDemandTermListService(ILogger<OnDemandPlayService> logger, IServiceScopeFactory serviceScopeFactory)
    {
        this.logger = logger;
        this.serviceScopeFactory = serviceScopeFactory;
        // The scope is created once, so the resolved term and group services are kept and reused
        // for every later request this instance handles.
        var sp = serviceScopeFactory.CreateScope().ServiceProvider;
        termService = sp.GetRequiredService<ITermService>();
        groupService = sp.GetRequiredService<IGroupService>();
    }
    public void HandleMessage(byte[] message, IPEndPoint iPEndPoint)
    {
        // Every handler sees every message; each returns at once unless its filter or sub-command
        // byte matches, so normally only one of them replies.
        GroupAndTermListPage(iPEndPoint, message);
        GroupAndTermList(iPEndPoint, message);
        OnDemandGetTermName(iPEndPoint, message);
        GroupPageList(iPEndPoint, message);
        TermPageList(iPEndPoint, message);
        SpeakTermPageList(iPEndPoint, message);
        GetCount(iPEndPoint, message);
        getGroupAndTermCount(iPEndPoint, message);
    }

    /// <summary>
    /// Re-queries the group service and sorts on each access, by name and then by id so equal names
    /// still get a stable order; a method that reads it twice gets two separate snapshots.
    /// </summary>
    private List<Group> groups => groupService.GetAll().OrderBy(g => g.Name).ThenBy(g => g.Id).ToList();

    /// <summary>
    /// Re-read and sorted by name on each access, which keeps frame order and page contents
    /// consistent between requests for the same data.
    /// </summary>
    private List<Term> terms => termService.Terms.OrderBy(t => t.Name).ToList();

    private void GetCount(IPEndPoint iPEndPoint, byte[] message)
    {
        // Dispatches on the first data byte rather than an OnDemandFilter check, so any message
        // reaching HandleMessage is tested here.
        var subCmd = CommandHandler.GetData(message)[0];
        var id = CommandHandler.GetSourcesId(message);
        if (subCmd == OnDemandSubCmd.GroupCount)
        {
            // Counts every group, with no filter, which matches the frame list
            // GetGroupPageListMsgs pages through.
            var count = groups.Count();
            // Count is sent big-endian in two bytes, so only its low 16 bits survive; for example
            // 300 becomes 0x01, 0x2C.
            var data = new byte[]
            {
                subCmd,
                (byte)(count >> 8),
                (byte)count
            };
            var msg = OnDemandBuilder.CreateMessage(id, data);
            logger.LogDebug($"请求分区数量,count:{count}:");
            SendMessages(id, msg);
        }
        else if (subCmd == OnDemandSubCmd.SpeakTermCount)
        {
            int count = 0;
            foreach (var term in terms)
            {
                // Leaves out the requester itself, and uses the same filters as
                // GetSpeakTermPageListMsgs so the count agrees with the number of paged items.
                if (term.IdAddress == id)
                {
                    continue;
                }
                // Terms whose OnlineTime is more than 600 seconds in the past are treated as
                // offline and skipped.
                if (DateTime.Now - term.OnlineTime > TimeSpan.FromSeconds(600))
                {
                    continue;
                }
                if (term.DeviceType == DeviceType.MCS1010 || term.DeviceType == DeviceType.MCS1020)
                {
                    count++;
                }
            }

            var data = new byte[]
            {
                subCmd,
                (byte)(count >> 8),
                (byte)count
            };
            var msg = OnDemandBuilder.CreateMessage(id, data);
            logger.LogDebug($"请求对讲终端数量,count:{count}");
            SendMessages(id, msg);
        }
        else if (subCmd == OnDemandSubCmd.TermCount)
        {
            // Same filters as GetTermPageListMsgs: online, and not an MCS1030 or MCS1090.
            int count = 0;
            foreach (var term in terms)
            {
                if (DateTime.Now - term.OnlineTime > TimeSpan.FromSeconds(600) )
                {
                    continue;
                }
                if (term.DeviceType == DeviceType.MCS1030 || term.DeviceType == DeviceType.MCS1090)
                {
                    continue;//总控和HBP-05不算 
                }
                count++;
            }
            var data = new byte[]
            {
                subCmd,
                (byte)(count >> 8),
                (byte)count
            };
            var msg = OnDemandBuilder.CreateMessage(id, data);
            logger.LogDebug($"请求终端数量,count:{count}");
            SendMessages(id, msg);
        }
    }
    /// <summary>
    /// 发送消息给目标
    /// </summary>
    /// <param name="id">目标id</param>
    /// <param name="messages">消息</param>
    /// <returns></returns>
    void SendMessages(int id, params byte[][] messages)
    {
        // Fire and forget: the caller returns before anything is sent. Messages go out in order
        // with a 10 ms pause after each, through the shared ConnectionPool, addressed as a Term
        // with the given id.
        _= Task.Run(async () =>
        {
            for (int i = 0; i < messages.Length; i++)
            {
                var data = messages[i];
                ConnectionPool.GetInstance().SendCommand(data, Swan.IPCAS.Protobuf.TargetType.Term, id);
                await Task.Delay(10);
            }
        });
    }

    void GroupAndTermListPage(IPEndPoint iPEndPoint, byte[] requestMessage)
    {
        if (!OnDemandFilter.IsGetGroupAndTermListPage(requestMessage)) return;
        var id = CommandHandler.GetSourcesId(requestMessage);
        var data = CommandHandler.GetData(requestMessage);
        // Needs the sub-command byte, the page index at data[1] and the page size at data[2].
        if (data.Length < 3) return;
        var pageIndex = data[1];
        int pageSize = data[2];
        var msg = GetGroupAndTermListPageMsgs(id, pageIndex, pageSize);
        SendMessages(id, msg);
    }

    byte[] GetGroupAndTermListPageMsgs(int id, int pageIndex, int pageSize)
    {
        //获取分区， 终端
        List<byte[]> fds = new List<byte[]>();
        // Groups come first, then online terms, so group entries always fill the earliest pages.
        foreach (var g in groups)
        {
            fds.Add(BuildGroupFrame(g));
        }
        foreach (var t in terms)
        {
            if (DateTime.Now - t.OnlineTime > TimeSpan.FromSeconds(600))
            {
                continue;
            }
            if (t.DeviceType == DeviceType.MCS1030 || t.DeviceType == DeviceType.MCS1090)
            {
                continue;//总控和HBP-05不算 
            }
            fds.Add(BuildTermFrame(t));
        }
        // Pulls an out-of-range index back to the last page. With 25 frames, page size 10 and
        // index 5, 25 < 50 gives (25-1)/10 = 2, which is frames 20 to 24. With no frames, index 1
        // and size 10, integer division gives (-1)/10 = 0. An index exactly at the end, such as 20
        // frames with index 2, is not adjusted and yields an empty page.
        if (fds.Count < pageIndex * pageSize)
        {
            pageIndex = (fds.Count - 1) / pageSize;
        }
        var data = BuildPageListMessageData(fds, pageIndex, pageSize, OnDemandSubCmd.GetGroupAndTermListPage);
        var msg = OnDemandBuilder.CreateMessage(id, data);
        return msg;
    }

    byte[] BuildGroupFrame(Group group)
    {
        var bytes = new List<byte>();
        // GB2312 names, unlike the UTF-8 used by the *1 builders. On .NET Core this lookup relies
        // on a code-pages encoding provider being registered.
        var encoding = Encoding.GetEncoding("GB2312");
        var nameBytes = encoding.GetBytes(group.Name);
        // The length prefix is the name's byte length plus 9 fixed bytes, which cover the code
        // byte, the channel, the four IPv4 address bytes and the port.
        bytes.AddRange(CommandHandler.Convert2bit(nameBytes.Length + 9));
        bytes.Add(OnDemandSubCmd.GroupCode);
        bytes.AddRange(CommandHandler.Convert2bit(group.Channel));
        IPAddress address = IPAddress.Parse(multicastIp);
        bytes.AddRange(address.GetAddressBytes());
        bytes.AddRange(CommandHandler.Convert2bit(group.Port));
        bytes.AddRange(nameBytes);

        return bytes.ToArray();
    }
    /// <summary>
    /// Same layout as BuildGroupFrame, with the term's IdAddress where a group has its channel and
    /// the term's own IP address where a group has the multicast address.
    /// </summary>
    byte[] BuildTermFrame(Term term)
    {
        var bytes = new List<byte>();
        var encoding = Encoding.GetEncoding("GB2312");
        var nameBytes = encoding.GetBytes(term.Name);
        bytes.AddRange(CommandHandler.Convert2bit(nameBytes.Length + 9));
        bytes.Add(OnDemandSubCmd.TermCode);
        bytes.AddRange(CommandHandler.Convert2bit(term.IdAddress));
        IPAddress address = IPAddress.Parse(term.IPAddress);
        bytes.AddRange(address.GetAddressBytes());
        bytes.AddRange(CommandHandler.Convert2bit(term.Port));
        bytes.AddRange(nameBytes);

        return bytes.ToArray();
    }

    /// <summary>
    /// 获取分区和终端列表
    /// </summary>
    /// <param name="requestMessage"></param>
    void GroupAndTermList(IPEndPoint senderIp, byte[] requestMessage)
    {
        if (!OnDemandFilter.IsGetGroupAndTermList(requestMessage)) return;
        var data = CommandHandler.GetData(requestMessage);
        // A one-byte request asks for the whole list sent as numbered messages. A three-byte
        // request carries a page index and page size and is answered with a single page. Any other
        // length sends nothing.
        if (data.Length == 1)
        {
            //请求分区和终端列表的第1帧数据【分区列表0x20+分区索引（从1开始自增）+终端列表0x10+终端IP地址+端口+编码+名称】 + 【分区列表0x20+分区索引（从1开始自增）+终端列表0x10+终端IP地址+端口+编码+名称】+。。。
            var id = CommandHandler.GetSourcesId(requestMessage);
            var termListMsgs = GetGroupAndTermListMsgs(id);
            // Wraps each per-item payload into its own outgoing message with CreateMessages, and
            // all of them are queued in one SendMessages call.
            var msg = OnDemandBuilder.CreateMessages(termListMsgs, OnDemandSubCmd.TermList, id);
            SendMessages(id, msg.ToArray());
        }
        else if (data.Length == 3)
        {
            GroupAndTermListPage1(senderIp, requestMessage);
        }
        lastTermListTime = DateTime.Now;
    }
    List<byte[]> GetGroupAndTermListMsgs(int id)
    {
        // Frame numbers start at 1 and run on from groups into terms. With three groups, the
        // groups get 1 to 3 and the first online term gets 4.
        var frameIndex = 1;
        var messages = new List<byte[]>();
        foreach (var g in groups)
        {
            messages.Add(BuildGroupInfoMsg(g, frameIndex++));
        }
        foreach (var t in terms)
        {
            if (DateTime.Now - t.OnlineTime > TimeSpan.FromSeconds(600))
            {
                continue;
            }
            if (t.DeviceType == DeviceType.MCS1030 || t.DeviceType == DeviceType.MCS1090)
            {
                continue;//总控和HBP-05不算 
            }
            // A term with no group is reported with group id 0.
            var groupId = t.Group == null ? 0 : t.Group.Id;
            messages.Add(BuildTermInfoMsg(t, frameIndex++, groupId));
        }
        return messages;
    }

    /// <summary>
    /// Full-list record: sub-command, frame index, term code, term id, group id, IPv4 address and
    /// port, then an explicit name-length field and the UTF-8 name. Unlike the paged frames, there
    /// is no leading total-length prefix.
    /// </summary>
    byte[] BuildTermInfoMsg(Term term, int frameIndex, int groupId = 0)
    {
        var bytes = new List<byte>();
        bytes.Add(OnDemandSubCmd.TermList);
        bytes.AddRange(CommandHandler.Convert2bit(frameIndex));
        bytes.Add(OnDemandSubCmd.TermCode);
        bytes.AddRange(CommandHandler.Convert2bit(term.IdAddress));
        bytes.AddRange(CommandHandler.Convert2bit(groupId));
        IPAddress address = IPAddress.Parse(term.IPAddress);
        bytes.AddRange(address.GetAddressBytes());
        bytes.AddRange(CommandHandler.Convert2bit(term.Port));
        byte[] nameBytes = System.Text.Encoding.UTF8.GetBytes(term.Name);
        bytes.AddRange(CommandHandler.Convert2bit(nameBytes.Length));
        bytes.AddRange(nameBytes);
        return bytes.ToArray();
    }

    byte[] BuildGroupInfoMsg(Group group, int frameIndex)
    {
        var bytes = new List<byte>();
        bytes.Add(OnDemandSubCmd.TermList);
        bytes.AddRange(CommandHandler.Convert2bit(frameIndex));
        bytes.Add(OnDemandSubCmd.GroupCode);
        bytes.AddRange(CommandHandler.Convert2bit(group.Channel));
        // Groups fill the group-id slot with 0, so group and term records share one layout.
        bytes.AddRange(CommandHandler.Convert2bit(0));
        IPAddress address = IPAddress.Parse(multicastIp);
        bytes.AddRange(address.GetAddressBytes());
        bytes.AddRange(CommandHandler.Convert2bit(group.Port));
        byte[] nameBytes = System.Text.Encoding.UTF8.GetBytes(group.Name);
        bytes.AddRange(CommandHandler.Convert2bit(nameBytes.Length));
        bytes.AddRange(nameBytes);
        return bytes.ToArray();
    }

    void GroupAndTermListPage1(IPEndPoint iPEndPoint, byte[] requestMessage)
    {
        var id = CommandHandler.GetSourcesId(requestMessage);
        var data = CommandHandler.GetData(requestMessage);
        // HandleMessage reaches this only when data has three bytes, but the length is checked
        // again here.
        if (data.Length < 3) return;
        int pageIndex = data[1];
        int pageSize = data[2];
        //获取分区， 终端
        var ms = GetGroupAndTermListPageMsgs1(id, pageIndex, pageSize);
        SendMessages(id, ms);
    }
    /// <summary>
    /// 获取该ID的分区列表+终端列表第X页对应的数据
    /// </summary>
    /// <param name="id">ID</param>
    /// <param name="pageIndex">页数（0,1,2.。。。）</param>
    /// <param name="pageSize">页面 大小</param>
    /// <returns></returns>
    byte[] GetGroupAndTermListPageMsgs1(int id, int pageIndex, int pageSize)
    {
        logger.LogDebug($"请求分区和终端列表第{pageIndex}页，页面大小{pageSize}。");
        var sender = terms.FirstOrDefault(t => t.IdAddress == id);
        //获取分区， 终端
        List<byte[]> fds = new List<byte[]>();
        // Unlike GetGroupAndTermListPageMsgs, groups with no terms are left out here, matching
        // what getGroupAndTermCount reports.
        foreach (var g in groups)
        {
            if (g.Terms.Count <= 0) continue;
            fds.Add(BuildGroupFrame1(g));
        }
        foreach (var t in terms)
        {
            if (t.DeviceType == DeviceType.MCS1030 || t.DeviceType == DeviceType.MCS1090)
            {
                continue;//总控和HBP-05不算 
            }
            if (DateTime.Now - t.OnlineTime > TimeSpan.FromSeconds(600))
            {
                continue;
            }
            fds.Add(BuildTermFrame1(t));
        }

        var count = fds.Count;
        // An out-of-range index wraps to the first page instead of clamping to the last one. With
        // 25 frames and size 10, index 2 returns frames 20 to 24, while index 3 (25 > 30 is false)
        // returns page 0.
        if (!(fds.Count > pageIndex * pageSize))
        {
            pageIndex = 0;
        }
        // The lazy page is enumerated three times (length sum, item count, copy), which stays
        // consistent because fds is a fixed list.
        var page = fds.Skip(pageIndex * pageSize).Take(pageSize);
        var length = 0;
        foreach (var item in page)
        {
            length += item.Length;
        }
        // Three header bytes: sub-command TermList, the page index actually used (possibly reset
        // to 0), and the number of items on this page.
        var ms = new byte[length + 3];
        ms[0] = OnDemandSubCmd.TermList;
        ms[1] = (byte)pageIndex;
        ms[2] = (byte)page.Count();
        int index = 3;
        foreach (var item in page)
        {
            Array.Copy(item, 0, ms, index, item.Length);
            index += item.Length;
        }
        var msg = OnDemandBuilder.CreateMessage(id, ms);

        logger.LogDebug($"共{fds.Count}个分区和在线终端:返回第{pageIndex}页，{page.Count()}个终端。");
        return msg;
    }

    /// <summary>
    /// UTF-8 version of BuildGroupFrame; the length prefix counts UTF-8 bytes, so non-ASCII names
    /// give a different length than in the GB2312 frame.
    /// </summary>
    byte[] BuildGroupFrame1(Group group)
    {
        var bytes = new List<byte>();
        var encoding = Encoding.UTF8;
        var nameBytes = encoding.GetBytes(group.Name);
        var name = encoding.GetString(nameBytes);
        bytes.AddRange(CommandHandler.Convert2bit(nameBytes.Length + 9));
        bytes.Add(OnDemandSubCmd.GroupCode);
        bytes.AddRange(CommandHandler.Convert2bit(group.Channel));
        IPAddress address = IPAddress.Parse(multicastIp);
        bytes.AddRange(address.GetAddressBytes());
        bytes.AddRange(CommandHandler.Convert2bit(group.Port));
        bytes.AddRange(nameBytes);

        return bytes.ToArray();
    }
    byte[] BuildTermFrame1(Term term)
    {
        var bytes = new List<byte>();
        var encoding = Encoding.UTF8;
        var nameBytes = encoding.GetBytes(term.Name);
        bytes.AddRange(CommandHandler.Convert2bit(nameBytes.Length + 9));
        bytes.Add(OnDemandSubCmd.TermCode);
        bytes.AddRange(CommandHandler.Convert2bit(term.IdAddress));
        IPAddress address = IPAddress.Parse(term.IPAddress);
        bytes.AddRange(address.GetAddressBytes());
        bytes.AddRange(CommandHandler.Convert2bit(term.Port));
        bytes.AddRange(nameBytes);

        return bytes.ToArray();
    }
    void OnDemandGetTermName(IPEndPoint iPEndPoint, byte[] message)
    {
        //取终端名称
        if (!OnDemandFilter.IsGetTermName(message)) return;
        var data = CommandHandler.GetData(message);
        // Needs the sub-command, the target type byte and the two bytes of target id at
        // data[2..4].
        if (data.Length < 4)
        {
            logger.LogDebug("数据长度不足");
            return;
        }
        var targetType = (int)data[1];
        var targetId = CommandHandler.Convert2bitBack(data[2..4]);
        var id = CommandHandler.GetSourcesId(message);
        var targetName = GetGroupOrTermName(targetType, targetId);
        // A target that exists but has an empty name is treated the same as one that is not found,
        // and no reply is sent.
        if (string.IsNullOrEmpty(targetName))
        {
            logger.LogDebug("找不到目标分区或终端！");
            return;
        }
        logger.LogDebug($"{id}获取终端{targetId}名称。");
        var respondData = OnDemandBuilder.SendName(targetId, targetName);
        // Builds the full host-to-term packet directly with BuildHPBCP, with 0 in the third
        // argument, instead of going through OnDemandBuilder.CreateMessage like the other replies.
        var responseMessage = CommandHandler.BuildHPBCP(HeadType.HostToTerm, id, 0, CommandType.OnDemand, respondData);
        SendMessages(id, responseMessage);
    }

    string? GetGroupOrTermName(int targetType, int targetId)
    {
        // Terms are looked up by IdAddress and groups by channel through the group service. Any
        // other type byte returns null, which the caller treats as not found.
        if (targetType == OnDemandSubCmd.TermCode)
        {
            var term = terms.FirstOrDefault(t => t.IdAddress == targetId);
            return term?.Name;
        }
        else if (targetType == OnDemandSubCmd.GroupCode)
        {
            var group = groupService.GetByChannel(targetId);
            return group?.Name;
        }
        return null;
    }
    /// <summary>
    /// 分区列表多帧
    /// </summary>
    /// <param name="iPEndPoint"></param>
    /// <param name="requestMessage"></param>
    void GroupPageList(IPEndPoint iPEndPoint, byte[] requestMessage)
    {
        if (!OnDemandFilter.IsGetGroupPageList(requestMessage)) return;
        logger.LogDebug("获取分区列表");
        var id = CommandHandler.GetSourcesId(requestMessage);
        var data = CommandHandler.GetData(requestMessage);
        if (data.Length < 3) return;
        var pageIndex = data[1];
        var pageSize = data[2];

        byte[] ms = GetGroupPageListMsgs(id, pageIndex, pageSize);

        SendMessages(id, ms);
    }
    /// <summary>
    /// Every group is included, even one with no terms, and names are UTF-8. No index adjustment is
    /// made, so an index past the end returns a header with an item count of 0.
    /// </summary>
    private byte[] GetGroupPageListMsgs(int id, int pageIndex, int pageSize)
    {
        List<byte[]> fds = new List<byte[]>();
        foreach (var g in groups)
        {
            fds.Add(BuildGroupFrame1(g));
        }
        var data = BuildPageListMessageData(fds, pageIndex, pageSize, OnDemandSubCmd.GroupListPage);
        var msg = OnDemandBuilder.CreateMessage(id, data);
        return msg;
    }

    /// <summary>
    /// 终端列表多帧
    /// </summary>
    /// <param name="iPEndPoint"></param>
    /// <param name="requestMessage"></param>
    private void TermPageList(IPEndPoint iPEndPoint, byte[] requestMessage)
    {
        if (!OnDemandFilter.IsGetTermPageList(requestMessage)) return;
        logger.LogDebug("获取终端列表");
        var id = CommandHandler.GetSourcesId(requestMessage);
        var data = CommandHandler.GetData(requestMessage);
        if (data.Length < 3) return;
        var pageIndex = data[1];
        var pageSize = data[2];

        var ms = GetTermPageListMsgs(id, pageIndex, pageSize);

        SendMessages(id, ms);
    }

    /// <summary>
    /// Uses the GB2312 term frame, while the speak-term list uses the UTF-8 frame.
    /// </summary>
    byte[] GetTermPageListMsgs(int id, int pageIndex, int pageSize)
    {
        List<byte[]> fds = new List<byte[]>();
        foreach (var t in terms)
        {
            if (DateTime.Now - t.OnlineTime > TimeSpan.FromSeconds(600))
            {
                continue;
            }
            if (t.DeviceType == DeviceType.MCS1030 || t.DeviceType == DeviceType.MCS1090)
            {
                continue;//总控和HBP-05不算 
            }
            fds.Add(BuildTermFrame(t));
        }
        var data = BuildPageListMessageData(fds, pageIndex, pageSize, OnDemandSubCmd.TermListPage);
        var msg = OnDemandBuilder.CreateMessage(id, data);
        return msg;
    }

    /// <summary>
    /// 对讲终端列表多帧
    /// </summary>
    /// <param name="iPEndPoint"></param>
    /// <param name="requestMessage"></param>
    void SpeakTermPageList(IPEndPoint iPEndPoint, byte[] requestMessage)
    {
        if (!OnDemandFilter.IsSpeakTermPageList(requestMessage)) return;
        logger.LogDebug("获取对讲终端列表");
        var id = CommandHandler.GetSourcesId(requestMessage);
        var data = CommandHandler.GetData(requestMessage);
        if (data.Length < 3) return;
        var pageIndex = data[1];
        var pageSize = data[2];
        var ms = GetSpeakTermPageListMsgs(id, pageIndex, pageSize);

        SendMessages(id, ms);
        // Logs the raw outgoing bytes after sending has been queued.
        LogToFileConfig.LogByteMessage(logger, "", ms);
    }
    byte[] GetSpeakTermPageListMsgs(int id, int pageIndex, int pageSize)
    {
        List<byte[]> fds = new List<byte[]>();
        foreach (var t in terms)
        {
            if (t.IdAddress == id)
            {
                continue;
            }
            if (DateTime.Now - t.OnlineTime > TimeSpan.FromSeconds(600))
            {
                continue;
            }
            // Only MCS1010 and MCS1020 devices are listed, and the requester is left out so it is
            // never offered itself.
            if (t.DeviceType == DeviceType.MCS1010 || t.DeviceType == DeviceType.MCS1020)
            {
                fds.Add(BuildTermFrame1(t));
            }
        }
        var data = BuildPageListMessageData(fds, pageIndex, pageSize, OnDemandSubCmd.SpeakTermListPage);
        var msg = OnDemandBuilder.CreateMessage(id, data);
        return msg;
    }


    /// <summary>
    /// Output layout: sub-command, page index as one byte, item count as one byte, then the page's
    /// frames joined end to end. The requested index is used as given, so a page past the end
    /// yields count 0 and no frames. With 12 frames and page size 5, index 2 holds frames 10 and
    /// 11.
    /// </summary>
    byte[] BuildPageListMessageData(List<byte[]> datas, int pageIndex, int pageSize, byte subCmd)
    {
        var page = datas.Skip(pageIndex * pageSize).Take(pageSize);
        var length = 0;
        foreach (var item in page)
        {
            length += item.Length;
        }
        var data = new byte[length + 3];
        data[0] = subCmd;
        data[1] = (byte)pageIndex;
        data[2] = (byte)page.Count();
        int index = 3;
        foreach (var item in page)
        {
            Array.Copy(item, 0, data, index, item.Length);
            index += item.Length;
        }
        return data;
    }

    void getGroupAndTermCount(IPEndPoint iPEndPoint, byte[] message)
    {
        var subCmd = CommandHandler.GetData(message)[0];
        var id = CommandHandler.GetSourcesId(message);
        // The total matches the frame list paged by GetGroupAndTermListPageMsgs1: groups that have
        // terms, plus online terms other than MCS1030 and MCS1090.
        if (subCmd == OnDemandSubCmd.GroupAndTermCount)
        {
            var gCount = 0;

            foreach (var group in groups)
            {
                if (group.Terms.Count <= 0) continue;
                gCount++;
            }
            var tCount = 0;
            foreach (var term in terms)
            {
                if (term.DeviceType == DeviceType.MCS1030 || term.DeviceType == DeviceType.MCS1090)
                {
                    continue;
                }
                if (DateTime.Now - term.OnlineTime > TimeSpan.FromSeconds(600))
                {
                    continue;
                }
                tCount++;
            }
            var count = gCount + tCount;
            // Only the combined total is sent, as two big-endian bytes; the separate group and
            // term counts appear only in the log.
            var data = new byte[]
            {
                subCmd,
                (byte)(count >> 8),
                (byte)count
            };
            var msg = OnDemandBuilder.CreateMessage(id, data);
            logger.LogDebug($"请求分区和终端列表数量：分区{gCount}个，终端{tCount}个,共{count}个;");
            SendMessages(id, msg);
        }
    }
}

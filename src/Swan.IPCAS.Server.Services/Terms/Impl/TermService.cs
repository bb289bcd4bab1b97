/*
 * Keeps an in-memory list of all terminals, loaded from the database with their group, EQ bands
 * and intercom links, and answers lookups from it. Each write saves to the database, reloads the
 * affected terminal into that list and the connection pool, then notifies clients through
 * DataUpdateDelegate. The list returned by Terms is the cached object itself, so UpdateCache edits
 * it in place and any caller holding it sees the change. Intercom methods rebuild an encoder's
 * target list from the Intercom table and send it to the device through ICommandMessageService.
 * Terminal targets become unicast endpoints, and group targets become the configured multicast
 * address with the group's port.
 */
using Furion;
using Furion.DatabaseAccessor;
using Google.Protobuf;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using static Swan.IPCAS.Command.ConfigBuilder;
using Swan.IPCAS.Protobuf;
using Swan.IPCAS.Server.Core.Utils;
using Swan.IPCAS.Server.Database.Entitys.Account;
using Swan.IPCAS.Server.Database.Entitys.Command;
using Swan.IPCAS.Server.Database.Entitys.GroupArea;
using Swan.IPCAS.Server.Database.Entitys.Terms;
using Swan.IPCAS.Server.Database.Entitys.TimeTasks;
using Swan.IPCAS.Server.Services.AutoMapper;
using Swan.IPCAS.Server.Services.Command;
using Swan.IPCAS.Server.Services.Command.Impl;
using Swan.IPCAS.Server.Services.Network;
using System.Net;
using TaskTerm = Swan.IPCAS.Server.Database.Entitys.TimeTasks.TaskTerm;

namespace Swan.IPCAS.Server.Services.Terms.Impl;

public class TermService : ITermService
{
    /// <summary>
    /// Serves both the cached load and direct queries; the *Now calls on it save immediately.
    /// </summary>
    private IRepository<Term> service;
    private readonly IMemoryCache memoryCache;
    private readonly IServiceScopeFactory scopeFactory;
    private readonly ILogger<TermService> logger;
    /// <summary>
    /// Memory-cache key that holds the full List&lt;Term&gt;; QueryCache(true) removes it to force
    /// a reload.
    /// </summary>
    private readonly string _getAllTermsKey = "_getAllTermsKey";
    private readonly string _nullKey = "null_key";
    /// <summary>
    /// Starting gain given to every EQ band created in InSertAsync.
    /// </summary>
    private const int eqDefault = 12;
    private const int freDefault = 1;
    private const BandWidth bandWidth = BandWidth.Mid;
    /// <summary>
    /// Addresses handed out by CreateIdAddress in this process. It is static, so every TermService
    /// instance shares it, and nothing here removes entries, so an address is not handed out twice
    /// even before its terminal is saved.
    /// </summary>
    private static List<int>? IdAddresses;


    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="service"></param>
    public TermService(IMemoryCache memoryCache, IRepository<Term> service, IServiceScopeFactory scopeFactory, ILogger<TermService> logger)
    {
        this.memoryCache = memoryCache;
        this.service = service;
        this.scopeFactory = scopeFactory;
        this.logger = logger;
    }

    /// <summary>
    /// 获取全部终端
    /// </summary>
    /// <returns></returns>
    public List<Term> QueryCache(bool refresh = false)
    {
        if (refresh)
        {
            memoryCache.Remove(_getAllTermsKey);
        }

        // A cached null counts as a miss, so the list is reloaded.
        if (memoryCache.TryGetValue(_getAllTermsKey, out List<Term>? terms) && terms != null)
        {
            return terms;
        }
        else
        {
            // AsNoTracking keeps the cached objects out of the change tracker; the update calls
            // below attach them explicitly when writing.
            terms = service.Entities.AsNoTracking()
                .Include(t => t.Group)
                .Include(T => T.EQ)
                .Include(t => t.Intercom)
                .ToList();
            // Stored without expiry options, so it stays until removed here or evicted by the
            // cache.
            memoryCache.Set(_getAllTermsKey, terms);
            return terms;
        }

    }

    /// <summary>
    /// 获取全部终端
    /// </summary>
    /// <returns></returns>
    public List<Term> Terms => QueryCache(false);

    /// <summary>
    /// 通过组id获取终端
    /// </summary>
    /// <param name="groupId"></param>
    /// <returns></returns>
    public List<Term> GetByGroupId(int groupId)
    {
        // Filters the cached list; terminals with a null GroupId never match.
        var terms = Terms.Where(t => t.GroupId == groupId).ToList();
        return terms;
    }

    /// <summary>
    /// 通过用户Id查询权限内终端
    /// </summary>
    /// <param name="uid"></param>
    /// <returns></returns>
    public List<Term> GetAllByUid(int uid)
    {
        List<Term> res = new();

        // Resolved through the app-wide service locator; ids with no terminal in the cache are
        // dropped by GetByIds.
        List<UserTerm> userTerms = Furion.App.GetRequiredService<IRepository<UserTerm>>().Where(u => u.UserId == uid).ToList();
        List<int> termIds = userTerms.Select(ut => ut.TermId).ToList();

        return GetByIds(termIds);
    }

    /// <summary>
    /// 通过任务id获取终端
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    public List<Term> GetByTaskId(int id)
    {
        List<int> ids = Furion.App.GetRequiredService<IRepository<TaskTerm>>().Where(tt => tt.TaskId == id).Select(tt => tt.TermId).ToList();
        List<Term> terms = new();
        if (ids.Count == 0) return terms;
        return GetByIds(ids);
    }

    public List<Term> GetByIds(List<int> tarIds)
    {
        // The result follows cache order, not the order of tarIds, and a repeated id still yields
        // that terminal once.
        var res = Terms.Where(t => tarIds.Contains(t.Id));
        return res.ToList();
    }

    /// <summary>
    /// 获取一个可用的地址ID
    /// </summary>
    /// <returns></returns>
    public int CreateIdAddress()
    {
        if (IdAddresses == null) IdAddresses = new();
        // 修改起始地址和结尾地址，防止多播地址冲突
        int idAddress = 2;
        // Scans upward from 2 and stops at the first free address. For example, 255, 256 and 257
        // are skipped and 258 is taken if free. Each candidate costs one database query, and if
        // every value below 65535 is rejected the loop ends with 65535.
        while (idAddress < 65535)
        {
            // An address is skipped when a stored terminal has it, this process already handed it
            // out, or its low byte is 0, 1 or 255.
            if (!(service.Any(t => t.IdAddress == idAddress) == false
                && IdAddresses.Contains(idAddress) == false
                && idAddress % 256 != 0
                && idAddress % 256 != 1)
                || idAddress % 256 == 255)
            {
                idAddress++;
                continue;
            }
            else
            {
                break;
            }
        }
        // Recorded so the next call skips it even if this terminal is never saved.
        IdAddresses.Add(idAddress);
        return idAddress;
    }

    /// <summary>
    /// 新增一个终端并自动获取一个可用的Id地址
    /// </summary>
    /// <param name="term"></param>
    /// <returns></returns>
    public async Task<Term> InSertAsync(Term term)
    {
        int id = CreateIdAddress();

        term.IdAddress = id;
        // A missing name becomes the address as text, e.g. 258 gives "258".
        if (term.Name == null) term.Name = id.ToString();

        //初始化一个终端的均衡配置
        if (term.EQ == null) term.EQ = new();
        var eqNames = Enum.GetValues<EQName>();
        var frequency = Enum.GetValues<Frequency>();
        foreach (EQName eq in eqNames)
        {
            for (int i = 0; i < 4; i++)
            {
                // Each EQName gets four bands, and freIndex selects its block of four Frequency
                // values; for example, EQName value 1 uses frequency[4] to frequency[7]. This
                // needs EQName values numbered from 0 and four Frequency entries for each EQName,
                // or the indexing throws.
                int freIndex = (int)eq * 4 + i;
                //频率段初始信息
                term.EQ.Add(new TermEQ
                {
                    Name = eq,
                    Value = eqDefault,
                    Frequency = frequency[freIndex],
                    BandWidth = BandWidth.Mid
                });
            }
        }

        // Saved at once so the generated Id exists for the reload.
        var entry = await service.InsertNowAsync(term);
        // The reload puts a copy with its includes into the cache; the caller's object is what
        // gets returned.
        var nt = UpdateCache(entry.Entity.Id);

        if (nt is not null) CallClient(ReplyType.TermCreated, nt);

        return term;
    }

    /// <summary>
    /// 撤销终端删除
    /// </summary>
    /// <param name="term"></param>
    /// <returns></returns>
    public async Task<Term> UnDelete(Term term)
    {
        // Writes every property of the given object and notifies with that object as TermCreated;
        // the cached list is not reloaded here.
        await service.UpdateNowAsync(term);
        CallClient(ReplyType.TermCreated, term);
        return term;
    }

    /// <summary>
    /// 逻辑删除终端（仅退出地址与所属组）
    /// </summary>
    /// <param name="id"></param>
    public async Task Delete(int id)
    {
        var term = Terms.FirstOrDefault(t => t.Id == id);
        if (term == null) return;

        // Address 0 and no group mark the terminal as deleted while its row stays. These are set
        // on the cached instance itself before the save.
        term.IdAddress = 0;
        term.GroupId = null;
        // Only these two columns are written.
        var nt = await UpdateIncludeAsync(term, new string[] { nameof(term.IdAddress), nameof(term.GroupId) });
        if (nt is not null) CallClient(ReplyType.TermDeleted, nt);
    }

    /// <summary>
    /// 更改终端基地址
    /// </summary>
    /// <param name="id"></param>
    public async Task<bool> UpDateIdAddress(int oldId, int newID)
    {
        // Looks the terminal up by its current address, not by Id; the first cached match is
        // changed. Returns false when no terminal has oldId or the save fails.
        var term = Terms.FirstOrDefault(t => t.IdAddress == oldId); ;
        if (term == null) return false;
        term.IdAddress = newID;
        var nt = await UpdateIncludeAsync(term, new string[] { nameof(term.IdAddress) });
        if (nt is not null) CallClient(ReplyType.TermUpdated, nt);
        return nt is not null;
    }

    /// <summary>
    /// 存储更新音量
    /// </summary>
    /// <param name="terms"></param>
    /// <returns></returns>
    public async Task UpdateVolume(params Term[] terms)
    {
        foreach (var item in terms)
        {
            // This non-Now update only marks Volume as modified; the single SaveNowAsync below
            // writes all of them together.
            await service.UpdateIncludeAsync(item, new string[] { nameof(Term.Volume) });
        }
        await service.SaveNowAsync();
        foreach (var item in terms)
        {
            // Reloading after the save makes the cache and the notification carry the stored
            // volume.
            var nt = UpdateCache(item.Id);
            if (nt is not null) CallClient(ReplyType.VolumeUpdated, nt);
        }
    }

    /// <summary>
    /// 更新一个终端的指定属性
    /// </summary>
    /// <param name="term"></param>
    /// <param name="propertyNames"></param>
    /// <returns></returns>
    public async Task<Term?> UpdateIncludeAsync(Term term, params string[] propertyNames)
    {
        try
        {
            // Writes only the named columns at once. The entry is then detached so the context
            // stops tracking this instance, which may be the cached object, and attaching another
            // instance with the same key later does not conflict.
            var entry = await service.UpdateIncludeNowAsync(term, propertyNames);
            if (entry != null)
            {
                entry.State = EntityState.Detached;
                var nt = UpdateCache(term.Id);
                return nt;
            }

            return null;
        }
        catch
        {
            // Any exception, including a failed save, gives null; callers treat null as failure
            // and skip notifying.
            return null;
        }

    }

    private Term? UpdateCache(int id)
    {
        // Terms is the cached list itself, so the Remove and Add below change the cache in place;
        // the reloaded terminal goes to the end.
        var oldTerm = Terms.FirstOrDefault(t => t.Id == id);
        if (oldTerm != null) this.Terms.Remove(oldTerm);

        // A fresh untracked read. If the row is gone, the terminal simply drops out of the cache
        // and null is returned.
        var newTerm = service.Include(t => t.EQ).Include(t => t.Group).Include(t => t.Intercom).AsNoTracking().FirstOrDefault(t => t.Id == id);
        if (newTerm != null)
        {
            this.Terms.Add(newTerm);
            // Keeps the connection pool's copy in step with the cache.
            ConnectionPool.GetInstance().Update(newTerm); // 更新缓存
        }
        return newTerm;
    }


    /// <summary>
    /// 保存修改并清空缓存
    /// </summary>
    /// <returns></returns>
    public async Task<int> SaveChangesAsync(params Term[] terms)
    {
        // Saves whatever the context is tracking, then drops and reloads the whole cache.
        var count = await service.SaveNowAsync();
        QueryCache(true);
        // With no terms given this returns 0 even if rows were saved.
        if (terms.Length == 0) return 0;
        foreach (var item in terms)
        {
            // Notifies with the passed objects, not the reloaded cache copies.
            CallClient(ReplyType.TermUpdated, item);
            ConnectionPool.GetInstance().Update(item); // 立马更新缓存

        }
        return count;
    }

    /// <summary>
    /// 设置解码作用的终端
    /// </summary>
    /// <param name="source">解码的终端(无论是不是终端，都会将信息转发给终端）</param>
    /// <param name="intercom">解码终端</param>
    public async Task<bool> SaveIntercom(int sourceId, List<Intercom> intercom)
    {
        try
        {
            var intercomService = Furion.App.GetRequiredService<IRepository<Intercom>>();
            // Replaces the source's whole intercom set: every row with this EncodeTermId is
            // deleted, then the given rows are inserted as they are. Their EncodeTermId is not set
            // here.
            await intercomService.DeleteNowAsync(intercomService.Where(i => i.EncodeTermId == sourceId).ToArray());
            if (intercom != null && intercom.Count() > 0)
                await intercomService.InsertNowAsync(intercom);
            var nt = UpdateCache(sourceId);
            if (nt is not null) CallClient(ReplyType.IntercomUpdated, nt);
            // Sends the new target list to the device. A null list sends an empty one, and nothing
            // is sent if the source terminal is no longer found.
            await SetIntercomCommand(nt, intercom ?? new List<Intercom>());

            return true;
        }
        catch
        {
            // Any exception gives false; steps that already saved stay saved.
            return false;
        }
    }

    /// <summary>
    /// 设置源终端的解码动作
    /// </summary>
    /// <param name="source">解码的终端(无论是不是终端，都会将信息转发给终端）</param>
    /// <param name="intercoms">解码终端</param>
    private async Task SetIntercomCommand(Term? source, List<Intercom> intercoms)
    {
        ConfigurantionHandler configuration = Furion.App.GetRequiredService<ConfigurantionHandler>();
        IRepository<Group> groupRep = Furion.App.GetRequiredService<IRepository<Group>>();
        var comanndService = Furion.App.GetRequiredService<ICommandMessageService>();

        var ips = new List<TargetInfo>();
        var MulticastAddress = configuration.MulticastAddress;
        logger.LogDebug("刷新解码终端列表");
        foreach (var item in intercoms)
        {
            // A terminal target uses that terminal's IdAddress as Id and its own IP and port.
            // IPAddress.Parse throws on a null or malformed address, which ends the whole loop.
            if (item.IsTerm)
            {
                Term? term = service.Where(t => t.Id == item.TargetId).FirstOrDefault();
                if (term == null)
                {
                    // Targets whose row no longer exists are skipped silently.
                    continue;
                }
                var ip = new TargetInfo
                {
                    Id = term.IdAddress,
                    IPEndPoint = new IPEndPoint(IPAddress.Parse(term.IPAddress), term.Port),
                    isterm = true,
                    Name = term.Name
                };
                logger.LogDebug("ip地址" + term.IPAddress);
                ips.Add(ip);
            }
            else
            {
                Group? group = groupRep.Where(g => g.Id == item.TargetId).FirstOrDefault();
                if (group == null)
                {
                    continue;
                }
                // All group targets share the configured multicast address and differ only by the
                // group's port; their Id is the group Id, not an address.
                var IP = new IPEndPoint(IPAddress.Parse(MulticastAddress), group.Port);
                var ip = new TargetInfo
                {
                    Id = group.Id,
                    IPEndPoint = IP,
                    isterm = false,
                    Name = group.Name
                };
                logger.LogDebug($"ip:{IP}");
                ips.Add(ip);
            }
        }
        if (source != null)
        {
            // The device reply is not checked here.
            var res = await comanndService.SetIntercom(source, ips);
        }
    }

    /// <summary>
    /// 改变该解码终端后后续无论是终端还是组的解码列表都将刷新
    /// </summary>
    /// <param name="term"></param>
    /// <returns></returns>
    public async Task ResetIntercomByDecoder(Term term)
    {
        ConfigurantionHandler configuration = Furion.App.GetRequiredService<ConfigurantionHandler>();
        IRepository<Intercom> intercomService = Furion.App.GetRequiredService<IRepository<Intercom>>();
        IRepository<Group> groupService = Furion.App.GetRequiredService<IRepository<Group>>();
        var comanndService = Furion.App.GetRequiredService<ICommandMessageService>();
        //获取终端解码列表
        var intercoms = intercomService.Where(t => t.IsTerm && t.TargetId == term.Id).ToList();

        // Finds every encoder that lists this terminal as a target, then resends each encoder's
        // full target list so that terminal's new address or port reaches it.
        var encoders = service.Where(e => intercoms.Select(i => i.EncodeTermId).Contains(e.Id));
        foreach (var encoder in encoders)
        {
            var targets = intercomService.Where(t => t.EncodeTermId == encoder.Id);

            await SetIntercomCommand(encoder, targets.ToList());
        }
    }
    public async Task RestIntercomBySourceId(int sourceId)
    {
        IRepository<Intercom> intercomService = Furion.App.GetRequiredService<IRepository<Intercom>>();
        // If no terminal has this Id, the target list is still built but nothing is sent.
        var encoder = service.FirstOrDefault(e => e.Id == sourceId);
        var targets = intercomService.Where(t => t.EncodeTermId == sourceId);
        await SetIntercomCommand(encoder, targets.ToList());
    }

    /// <summary>
    /// 改变该解码组后终端的解码列表都将刷新
    /// </summary>
    /// <param name="group"></param>
    /// <returns></returns>
    public async Task ResetIntercomByDecoder(Group group)
    {
        ConfigurantionHandler configuration = Furion.App.GetRequiredService<ConfigurantionHandler>();
        IRepository<Intercom> intercomService = Furion.App.GetRequiredService<IRepository<Intercom>>();
        IRepository<Group> groupService = Furion.App.GetRequiredService<IRepository<Group>>();
        var comanndService = Furion.App.GetRequiredService<ICommandMessageService>();
        var intercoms = intercomService.Where(i => i.IsTerm == false && i.TargetId == group.Id);

        // Same as the terminal overload, but for encoders that target this group.
        var encoders = service.Where(e => intercoms.Select(i => i.EncodeTermId).Contains(e.Id));
        foreach (var encoder in encoders)
        {
            var targets = intercomService.Where(t => t.EncodeTermId == encoder.Id);

            await SetIntercomCommand(encoder, targets.ToList());
        }
    }

    /// <summary>
    /// For each intercom row that targets this terminal, returns the full target list of that row's
    /// encoder. The lists are built as in SetIntercomCommand but not sent, and an encoder with two
    /// such rows appears twice.
    /// </summary>
    public List<List<TargetInfo>> GetIntercomsByDecoder(int termId)
    {
        ConfigurantionHandler configuration = Furion.App.GetRequiredService<ConfigurantionHandler>();
        IRepository<Intercom> intercomService = Furion.App.GetRequiredService<IRepository<Intercom>>();
        IRepository<Group> groupService = Furion.App.GetRequiredService<IRepository<Group>>();
        IRepository<CommandMessage> messageService = Furion.App.GetRequiredService<IRepository<CommandMessage>>();
        var intercoms = intercomService.Where(t => t.IsTerm && t.TargetId == termId);

        var res = new List<List<TargetInfo>>();
        foreach (var item in intercoms)
        {
            //获取终端解码列表
            var targets = intercomService.Where(t => t.EncodeTermId == item.EncodeTermId);

            var ts = new List<TargetInfo>();
            foreach (var intercom in targets)
            {
                if (intercom.IsTerm)
                {
                    Term? tm = service.FirstOrDefault(t => t.Id == intercom.TargetId);
                    if (tm == null)
                    {
                        continue;
                    }
                    var target = new TargetInfo
                    {
                        Id = tm.IdAddress,
                        IPEndPoint = new IPEndPoint(IPAddress.Parse(tm.IPAddress), tm.Port),
                        isterm = true,
                        Name = tm.Name
                    };
                    ts.Add(target);
                }
                else
                {
                    Group? group = groupService.FirstOrDefault(g => g.Id == intercom.TargetId);
                    if (group == null)
                    {
                        continue;
                    }
                    var target = new TargetInfo
                    {
                        Id = group.Id,
                        IPEndPoint = new IPEndPoint(IPAddress.Parse(configuration.MulticastAddress), group.Port),
                        isterm = false,
                        Name = group.Name
                    };
                    ts.Add(target);
                }
            }
            res.Add(ts);
        }
        return res;
    }

    /// <summary>
    /// 通知客户端该实体发生改变
    /// </summary>
    /// <param name="term"></param>
    public void CallClient(ReplyType replyType, Term? term)
    {
        if (term == null) return;
        // AutoMap fills the protobuf message.
        var termInfo = term.AutoMap<TermInfo>();
        // Intercom links are added only where no entry with the same IsTerm and TargetId exists,
        // so links the mapper already copied are not doubled.
        if (term.Intercom != null && term.Intercom.Count > 0)
        {
            foreach (var item in term.Intercom)
            {
                if (termInfo.Intercom.Any(i => i.IsTerm == item.IsTerm && i.TargetId == item.TargetId))
                {
                    continue;
                }
                var intercomInfo = item.AutoMap<IntercomInfo>();
                termInfo.Intercom.Add(intercomInfo);
            }
        }

        // Passes the message to DataUpdateDelegate.InvokeStatus under the given reply type.
        DataUpdateDelegate.InvokeStatus(replyType, termInfo);
    }

    /// <summary>
    /// IP地址冲突
    /// </summary>
    /// <returns></returns>
    public bool IPConflict()
    {
        // A terminal counts as online when its OnlineTime, as held in the cached list, is within
        // the last 5 seconds. For example, online terminals at IPs A, A and B give one group with
        // two members, so the result is true.
        var echoTerms = Terms.Where(t => DateTime.Now - t.OnlineTime < TimeSpan.FromSeconds(5));
        var conflictCount = echoTerms.GroupBy(t => t.IPAddress).Where(t => t.Count() > 1).Count();
        return conflictCount > 0;
    }

    /// <summary>
    /// 获取在线终端
    /// </summary>
    /// <returns></returns>
    public IQueryable<Term> GetOnline()
    {
        // Queries the database rather than the cache. Being IQueryable, it runs only when
        // enumerated, so the 5-second window is measured from that moment.
        return service.Where(t => DateTime.Now - t.OnlineTime < TimeSpan.FromSeconds(5));
    }
}

/*
 * Tests the command server's terminal protocol by driving it with simulated terminals over UDP and
 * TCP, then checking both the reply frames and the database rows the handlers leave behind. Each
 * test binds its terminals to a distinct 127.0.0.x loopback address, enumerates them to obtain an
 * ID address, and sends frames built with CommandHandler. TermRow, Repo and SetConfig reach the
 * server's scoped services through the shared fixture. Tests in the "Server" collection share one
 * fixture server and its database, so tests pick free channels, GUID-based names and separate
 * loopback addresses, and restore any system setting they change in a finally block.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Furion.DatabaseAccessor;
using Grpc.Core;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Swan.IPCAS.Command;
using Swan.IPCAS.Command.Controller.Worker;
using Swan.IPCAS.Protobuf;
using Swan.IPCAS.Server.Core.Utils;
using Swan.IPCAS.Server.Database.Entitys.ActionTasks;
using Swan.IPCAS.Server.Database.Entitys.Command;
using Swan.IPCAS.Server.Database.Entitys.Conf;
using Swan.IPCAS.Server.Database.Entitys.GroupArea;
using Swan.IPCAS.Server.Database.Entitys.Medias;
using Swan.IPCAS.Server.Database.Entitys.Terms;
using Swan.IPCAS.Server.Services.Terms;
using Xunit;
using Group = Swan.IPCAS.Server.Database.Entitys.GroupArea.Group;
using SysConfig = Swan.IPCAS.Server.Database.Entitys.Conf.SysConfig;
using User = Swan.IPCAS.Server.Database.Entitys.Account.User;

namespace Swan.IPCAS.Tests.Server;

/// <summary>
/// 终端控制：枚举、心跳、版本/日期、应答、分区、ID编址、报警、按需查询、TCP、服务器枚举广播
/// </summary>
[Collection("Server")]
public class TerminalJobsTests(ServerFixture server)
{
    /// <summary>
    /// On .NET Core, Encoding.GetEncoding("GB2312") only works after the code-pages provider is
    /// registered. The name and menu assertions below decode GB2312 text and need this registration
    /// to run first.
    /// </summary>
    static TerminalJobsTests() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>
    /// Resolves the repository from the scoped provider handed in by server.Db or server.DbAsync,
    /// so each query runs inside that scope.
    /// </summary>
    private IRepository<E> Repo<E>(IServiceProvider sp) where E : class, IPrivateEntity, new() => sp.GetRequiredService<IRepository<E>>();

    /// <summary>
    /// Reads the term row fresh on every call without tracking, so polling loops see changes the
    /// server made after the previous read. First throws when no row has that ID address.
    /// </summary>
    private Term TermRow(int idAddress) => server.Db(sp => Repo<Term>(sp).Entities.AsNoTracking().First(t => t.IdAddress == idAddress));

    private static byte[] EnumData(byte[] sn, int model, byte volume, byte version) =>
        [ConfigType.SelfEnum, 1, 0, volume, .. sn, .. CommandHandler.Convert2bit(model), version, 0, 0, 0];

    [Fact]
    public async Task Enumeration_StoresNewTerm_UpdatesKnownOne_AndMcs1090GetsSixteenChannelsOnce()
    {
        using var term = new SimTerminal(server, 10);
        // Enumerates with volume 40 and keeps the ID address the server replies with. The row's
        // SNCode is the Base64 of the serial number.
        int id = await term.EnumerateAsync(40);
        Term row = TermRow(id);
        Assert.Equal(Convert.ToBase64String(term.SN), row.SNCode);
        Assert.Equal(("127.0.0.10", term.EndPoint.Port, 40, "v1.0.0.0"), (row.IPAddress, row.Port, row.Volume, row.Version));

        // 同一 SN 从另一地址再枚举：同一编号，参数更新
        using var moved = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.11"), 0));
        // Sends a new-terminal enumeration (ID 0 in the header) carrying the same serial number,
        // but with model 1020, volume 70 and version 2, from a different source address and port.
        byte[] frame = CommandHandler.BuildHPBCP(HeadType.TermToHost, 0, 0, CommandType.Config, EnumData(term.SN, 1020, 70, 2));
        await moved.SendAsync(frame, server.CommandEndPoint);
        UdpReceiveResult reply = await moved.ReceiveAsync(new CancellationTokenSource(3000).Token);
        // The enum reply carries the ID address in data bytes 1..2 and echoes the 12-byte serial
        // number in bytes 3..14. A known serial number must get its old number back rather than a
        // fresh one.
        Assert.Equal(id, CommandHandler.Convert2bitBack(CommandHandler.GetData(reply.Buffer)[1..3]));
        Assert.Equal(term.SN, CommandHandler.GetData(reply.Buffer)[3..15]);
        // The update is written asynchronously, so the test polls until address, port, volume,
        // model and version all reflect the second enumeration.
        Assert.True(await ServerFixture.Eventually(() => TermRow(id) is { Volume: 70, IPAddress: "127.0.0.11", DeviceType: 1020, Version: "v2.0.0.0" } r
            && r.Port == ((IPEndPoint)moved.Client.LocalEndPoint!).Port));

        // MCS1090：反复枚举（服务器周期性枚举）只得到 16 个触发通道
        using var mcs = new SimTerminal(server, 12, 1090);
        // Enumerating the same MCS1090 terminal three times mimics the server's periodic
        // re-enumeration. Trigger channels must be created on the first pass only.
        int mcsId = await mcs.EnumerateAsync();
        await mcs.EnumerateAsync();
        await mcs.EnumerateAsync();
        int termId = TermRow(mcsId).Id;
        // Gives the trigger inserts from the later enumerations time to land before counting.
        await Task.Delay(500);
        List<int> channels = server.Db(sp => Repo<TermTrigger>(sp).Where(t => t.TermId == termId).Select(t => t.ChannelId).ToList());
        // Comparing the sorted list with 0..15 fails on any duplicate row as well as on a missing
        // channel.
        Assert.Equal(Enumerable.Range(0, 16), channels.Order());
    }

    [Fact]
    public async Task IdAllocation_SkipsUsedAndReservedAddresses_AndADeletedTermGetsANewId()
    {
        // Calls CreateIdAddress repeatedly without enumerating anything, stopping once the last
        // number passes 600. This crosses the 256 and 512 boundaries, so the low-byte rules are
        // exercised at least twice.
        List<int> ids = server.Db(sp =>
        {
            var service = sp.GetRequiredService<ITermService>();
            var list = new List<int>();
            while (list.Count == 0 || list[^1] < 600) list.Add(service.CreateIdAddress());
            return list;
        });
        Assert.Equal(ids.Count, ids.Distinct().Count());
        // No number may have a low byte of 0, 1 or 255. So after 254 the allocator must jump past
        // 255, 256 (low byte 0) and 257 (low byte 1) to reach 258, which is what the next two
        // assertions look for.
        Assert.All(ids, id => Assert.DoesNotContain(id % 256, new[] { 0, 1, 255 }));
        Assert.Contains(ids, id => id % 256 == 254);
        Assert.Contains(ids, id => id % 256 == 2 && id > 256);
        // None of the freshly allocated numbers may already belong to a term row.
        Assert.False(server.Db(sp => Repo<Term>(sp).Any(t => ids.Contains(t.IdAddress))));

        // 逻辑删除（编号置 0）的终端再枚举：分配新编号
        using var term = new SimTerminal(server, 13);
        int first = await term.EnumerateAsync();
        // Delete is a logical delete that sets the term's number to 0. The next enumeration must
        // therefore get a non-zero number, and that number must be the one stored on the row.
        await server.DbAsync(sp => sp.GetRequiredService<ITermService>().Delete(TermRow(first).Id));
        int second = await term.EnumerateAsync();
        Assert.NotEqual(0, second);
        Assert.Equal(second, TermRow(second).IdAddress);
    }

    [Fact]
    public async Task Heartbeat_KeepsAddress_AnswersStatusBits_DeliversQueuedCommands_AndResetsAMismatchedId()
    {
        using var term = new SimTerminal(server, 14);
        int id = await term.EnumerateAsync();
        // Builds a volume command addressed to this terminal and stores it Base64-encoded as a
        // pending CommandMessage. The heartbeat below must deliver exactly these bytes.
        byte[] queued = ConfigBuilder.VolConfCmd(HeadType.HostToTerm, 33, 7, id);
        int termId = TermRow(id).Id;
        await server.DbAsync(sp => Repo<CommandMessage>(sp).InsertNowAsync(new CommandMessage
            { CommandId = 7, TermId = termId, IdAddress = id, MessageType = MessageType.Volume, Message = Convert.ToBase64String(queued) }));
        // ExamMode is switched on so the heartbeat answer carries the exam bit. The finally block
        // switches it back because other tests share the same configuration row.
        await SetConfig("ExamMode", "True");
        try
        {
            // 从新地址发出请求广播的心跳：地址入库，回复考试与广播位，补发积压命令，编号与 IP 末字节不符时复位
            using var moved = new SimTerminal(server, 15);
            moved.Send(CommandHandler.BuildHPBCP(HeadType.TermToHost, 0, id, CommandType.HeartbeatPacketControl, [1]));
            List<byte[]> got = await moved.CollectAsync(1500);
            byte[] beat = got.Where(SimTerminal.Is(CommandType.HeartbeatPacketControl)).Single();
            // With exam mode on and a broadcast requested, both low bits of the answer byte must
            // be set.
            Assert.Equal(0b11, CommandHandler.GetData(beat)[0]);
            Assert.Contains(got, b => b.SequenceEqual(queued));
            // The CheckResponse reset is expected exactly when the new IP's last byte (15) differs
            // from the ID's low byte. For example, ID 258 has low byte 2, so the reset is sent.
            Assert.Equal(15 != id % 256, got.Any(SimTerminal.Is(CommandType.Config, ConfigType.CheckResponse)));
            Assert.Equal(("127.0.0.15", moved.EndPoint.Port), (TermRow(id).IPAddress, TermRow(id).Port));

            // Taken before the plain heartbeat so the assertion can prove OnlineTime was refreshed
            // by this heartbeat, read through ITermService.Terms.
            DateTime before = DateTime.Now;
            moved.Send(CommandHandler.BuildHPBCP(HeadType.TermToHost, 0, id, CommandType.HeartbeatPacketControl, [0]));
            Assert.NotNull(await moved.ReceiveAsync(SimTerminal.Is(CommandType.HeartbeatPacketControl)));
            Assert.True(server.Db(sp => sp.GetRequiredService<ITermService>().Terms.First(t => t.IdAddress == id).OnlineTime) >= before);
        }
        finally
        {
            await SetConfig("ExamMode", "False");
        }
    }

    /// <summary>
    /// Updates the system-config row, then evicts the "SysConfig"+name memory-cache entry so a
    /// later read through that cache key does not see the previous value. First throws if the
    /// setting row does not exist.
    /// </summary>
    private Task SetConfig(string name, string value) => server.DbAsync(async sp =>
    {
        var repo = Repo<SysConfig>(sp);
        SysConfig conf = repo.First(c => c.Name == name);
        conf.Value = value;
        await repo.UpdateNowAsync(conf);
        sp.GetRequiredService<Microsoft.Extensions.Caching.Memory.IMemoryCache>().Remove("SysConfig" + name);
    });

    [Fact]
    public async Task VersionAnswer_UpdatesTerm_AndDateRequestGetsTheDate()
    {
        using var term = new SimTerminal(server, 16);
        int id = await term.EnumerateAsync();
        term.Send(CommandType.Config, ConfigType.TermVersion, 3, 1, 4, 1, 0x04, 0x22, 7);
        Assert.True(await ServerFixture.Eventually(() => TermRow(id) is { Version: "v3.1.4.1", DeviceType: 1058, Fun: 7 }));

        // A DayConf request is answered with a YearConf frame: the year as two bytes in
        // data[3..5], then the month and day bytes.
        term.Send(CommandType.Config, ConfigType.DayConf);
        byte[]? date = await term.ReceiveAsync(SimTerminal.Is(CommandType.Config, ConfigType.YearConf));
        Assert.NotNull(date);
        byte[] data = CommandHandler.GetData(date);
        DateTime now = DateTime.Now;
        Assert.Equal(now.Year, CommandHandler.Convert2bitBack(data[3..5]));
        Assert.Equal((now.Month, now.Day), (data[5], data[6]));
    }

    [Fact]
    public async Task Acknowledgements_DeleteThePendingCommandTheyAnswer()
    {
        using var a = new SimTerminal(server, 17);
        using var b = new SimTerminal(server, 18);
        int ida = await a.EnumerateAsync();
        int idb = await b.EnumerateAsync();
        int ta = TermRow(ida).Id, tb = TermRow(idb).Id;
        // 命令编号：a 的三条 1、2、3；b 的一条与 a 的编号相同（通用应答的去重不能把它滤掉）
        var rows = new[] { (ta, ida, 1, MessageType.Volume), (ta, ida, 2, MessageType.Channel), (ta, ida, 3, MessageType.EQ1), (tb, idb, ida, MessageType.EQ1) };
        await server.DbAsync(sp => Repo<CommandMessage>(sp).InsertNowAsync(rows.Select(r => new CommandMessage
            { TermId = r.Item1, IdAddress = r.Item2, CommandId = r.Item3, MessageType = r.Item4, Message = "AA==" })));
        bool Pending(int idAddress, int cmd) => server.Db(sp => Repo<CommandMessage>(sp).Any(c => c.IdAddress == idAddress && c.CommandId == cmd));

        // Three kinds of answer each remove the pending command whose ID sits in the frame's
        // second argument: a VolConfig echo (1), an area-group answer (2) and a generic response
        // (3).
        a.Send(CommandHandler.BuildHPBCP(HeadType.TermToHost, 1, ida, CommandType.Config, [ConfigType.VolConfig, 33]));
        a.Send(CommandHandler.BuildHPBCP(HeadType.TermToHost, 2, ida, CommandType.AreaGroupControl, [0x10, 1, 0x31]));
        a.Send(CommandHandler.BuildHPBCP(HeadType.TermToHost, 3, ida, CommandType.responseControl, [0]));
        Assert.True(await ServerFixture.Eventually(() => !Pending(ida, 1) && !Pending(ida, 2) && !Pending(ida, 3)));
        b.Send(CommandHandler.BuildHPBCP(HeadType.TermToHost, ida, idb, CommandType.responseControl, [0]));
        Assert.True(await ServerFixture.Eventually(() => !Pending(idb, ida)));
    }

    private async Task<Group> NewGroup(string name, int channel)
    {
        // Group port is always set to channel+30000 here, and the group is owned by whichever user
        // row comes first.
        var group = new Group { Name = name, Channel = channel, Port = 30000 + channel, UserId = server.Db(sp => Repo<User>(sp).First(u => true).Id) };
        await server.DbAsync(sp => Repo<Group>(sp).InsertNowAsync(group));
        return group;
    }

    private int FreeChannel()
    {
        List<int> used = server.Db(sp => Repo<Group>(sp).Entities.Select(g => g.Channel).ToList());
        // Returns the lowest channel from 1000 to 9998 that no group uses yet. Range(1000, 8999)
        // ends at 9998, and First throws if every channel there is taken.
        return Enumerable.Range(1000, 8999).First(c => !used.Contains(c));
    }

    [Fact]
    public async Task AreaJoin_MovesTermIntoTheChannelsGroup_AndOutAtChannelZero()
    {
        using var term = new SimTerminal(server, 19);
        int id = await term.EnumerateAsync();
        Group group = await NewGroup("t7-join", FreeChannel());
        // The join frame carries a port, not a channel. channel+30000 selects the group, and bare
        // 30000 stands for channel 0, which must clear GroupId.
        term.Send(CommandType.AreaGroupControl, [0x12, .. CommandHandler.Convert2bit(group.Channel + 30000)]);
        Assert.True(await ServerFixture.Eventually(() => TermRow(id).GroupId == group.Id));
        term.Send(CommandType.AreaGroupControl, [0x12, .. CommandHandler.Convert2bit(30000)]);
        Assert.True(await ServerFixture.Eventually(() => TermRow(id).GroupId == null));
    }

    [Fact]
    public async Task IdCodingAnswer_ReaddressesTheTerm()
    {
        using var term = new SimTerminal(server, 20);
        int oldId = await term.EnumerateAsync();
        int termId = TermRow(oldId).Id;
        // Allocates a fresh number on the server first, so the readdressing target is not already
        // in use.
        int newId = server.Db(sp => sp.GetRequiredService<ITermService>().CreateIdAddress());
        // The ID-coding answer carries the new number in the header and the old number as two data
        // bytes. The server must find the row by the old number and move it to the new one.
        term.Send(CommandHandler.BuildHPBCP(HeadType.TermToHost, 0, newId, CommandType.IDCoddingControl, CommandHandler.Convert2bit(oldId)));
        Assert.True(await ServerFixture.Eventually(() => server.Db(sp => Repo<Term>(sp).Entities.AsNoTracking().First(t => t.Id == termId).IdAddress) == newId));
    }

    [Fact]
    public async Task Alarm_StartReachesOtherLinkedTerms_WritesOneLog_NotifiesClients_AndStopEnds()
    {
        // LinkAsync returns the terminal once linked. Both terminals are enumerated so the server
        // knows where to forward alarms.
        using var source = await new SimTerminal(server, 21).LinkAsync();
        using var other = await new SimTerminal(server, 22).LinkAsync();
        int termId = TermRow(source.IdAddress).Id;
        // Subscribes to the group status stream before raising the alarm. The background task
        // completes true on the first alarm update for this term that has IsAlarm set.
        using var stream = new GroupRpc.GroupRpcClient(server.Channel).UpdateStatusStream(new GetRequest(), await server.LoginAsync());
        var notified = Task.Run(async () =>
        {
            while (await stream.ResponseStream.MoveNext())
            {
                var r = stream.ResponseStream.Current;
                if (r.Type == ReplyType.Alarm && r.UpdateItem.Unpack<TermInfo>() is { IsAlarm: true } t && t.Id == termId) return true;
            }
            return false;
        });
        // Gives the stream subscription time to register before the first alarm is sent.
        await Task.Delay(300);

        source.Send(CommandType.AlarmControl, AlarmBuilder.AlarmStart);
        byte[]? start = await other.ReceiveAsync(SimTerminal.Is(CommandType.AlarmControl, AlarmBuilder.AlarmStart));
        // The forwarded alarm start must name the alarming terminal as its source.
        Assert.Equal(source.IdAddress, CommandHandler.GetSourcesId(start!));
        // A second start for an alarm already running must not add another AlarmLog row. The count
        // below expects exactly one row for this term.
        source.Send(CommandType.AlarmControl, AlarmBuilder.AlarmStart);
        Assert.True(await notified.WaitAsync(TimeSpan.FromSeconds(3)));
        await Task.Delay(300);
        Assert.Equal(1, server.Db(sp => Repo<AlarmLog>(sp).Count(l => l.TermId == termId)));

        source.Send(CommandType.AlarmControl, AlarmBuilder.AlarmStop);
        Assert.NotNull(await other.ReceiveAsync(SimTerminal.Is(CommandType.AlarmControl, AlarmBuilder.AlarmStop)));
        // After the stop reaches the other terminal, the cached term state must no longer show the
        // alarm.
        Assert.False(server.Db(sp => sp.GetRequiredService<ITermService>().Terms.First(t => t.Id == termId).IsAlarm));
    }

    [Theory]
    [InlineData(OnDemandSubCmd.TermCode)]
    [InlineData(OnDemandSubCmd.GroupCode)]
    public async Task OnDemandVolume_SetsTermOrGroupVolume(byte targetType)
    {
        // The loopback last byte is derived from the target type, so the two theory cases use
        // different addresses.
        using var term = await new SimTerminal(server, 23 + targetType).LinkAsync();
        int id = term.IdAddress;
        Group group = await NewGroup("t7-vol", FreeChannel());
        term.Send(CommandType.AreaGroupControl, [0x12, .. CommandHandler.Convert2bit(group.Channel + 30000)]);
        Assert.True(await ServerFixture.Eventually(() => TermRow(id).GroupId == group.Id));
        // The requested 50 is a percentage of MaxVolume, computed with integer division: a
        // MaxVolume of 99 gives 50*99/100 = 49.
        int max = int.Parse(server.Db(sp => Repo<SysConfig>(sp).First(c => c.Name == "MaxVolume").Value));

        // For the term case the target is the ID address. For the group case it is the group's
        // database ID, and the terminal joined that group above, so its own volume changes too.
        int target = targetType == OnDemandSubCmd.TermCode ? id : group.Id;
        term.Send(CommandType.OnDemand, [OnDemandSubCmd.SetVolume, targetType, .. CommandHandler.Convert2bit(target), 50]);
        byte[]? set = await term.ReceiveAsync(SimTerminal.Is(CommandType.Config, ConfigType.VolConfig));
        // The server answers with a VolConfig frame whose data[1] is the scaled volume.
        Assert.Equal(50 * max / 100, CommandHandler.GetData(set!)[1]);
        Assert.True(await ServerFixture.Eventually(() => TermRow(id).Volume == 50 * max / 100));
        if (targetType == OnDemandSubCmd.GroupCode)
            Assert.Equal(50 * max / 100, server.Db(sp => Repo<Group>(sp).First(g => g.Id == group.Id).Volume));
    }

    [Fact]
    public async Task OnDemandQueries_CountGroupsAndTerms_AndName()
    {
        using var term = await new SimTerminal(server, 25).LinkAsync();
        Group group = await NewGroup("t7-名称", FreeChannel());
        int groups = server.Db(sp => Repo<Group>(sp).Count(g => true));

        term.Send(CommandType.OnDemand, OnDemandSubCmd.GroupCount);
        byte[]? count = await term.ReceiveAsync(SimTerminal.Is(CommandType.OnDemand, OnDemandSubCmd.GroupCount));
        // The group count comes back as two bytes in data[1..3] and is compared with the database
        // count read just before the request.
        Assert.Equal(groups, CommandHandler.Convert2bitBack(CommandHandler.GetData(count!)[1..3]));

        term.Send(CommandType.OnDemand, OnDemandSubCmd.TermCount);
        count = await term.ReceiveAsync(SimTerminal.Is(CommandType.OnDemand, OnDemandSubCmd.TermCount));
        Assert.True(CommandHandler.Convert2bitBack(CommandHandler.GetData(count!)[1..3]) >= 1);

        // The name query addresses the group by channel. The reply's name starts at data[3] and is
        // GB2312-encoded, which is why a Chinese group name is used.
        term.Send(CommandType.OnDemand, [OnDemandSubCmd.TermName, OnDemandSubCmd.GroupCode, .. CommandHandler.Convert2bit(group.Channel)]);
        byte[]? name = await term.ReceiveAsync(SimTerminal.Is(CommandType.OnDemand, OnDemandSubCmd.TermName));
        Assert.Equal("t7-名称", Encoding.GetEncoding("GB2312").GetString(CommandHandler.GetData(name!)[3..]));
    }

    /// <summary>
    /// 分区分页(0x42)不夹取页码；音乐分页(0x30/0x31)越界时取最后一页（页码从0起）
    /// </summary>
    [Theory]
    [InlineData(OnDemandSubCmd.GroupListPage, 0, 3)]
    [InlineData(OnDemandSubCmd.GroupListPage, 200, 3)]
    [InlineData(OnDemandSubCmd.MusicListUTF8, 0, 2)]
    [InlineData(OnDemandSubCmd.MusicListGB2312, 1, 2)]
    [InlineData(OnDemandSubCmd.MusicListUTF8, 200, 2)]
    public async Task ListPages_ReturnTheRequestedSlice(byte sub, int pageIndex, int pageSize)
    {
        using var term = await new SimTerminal(server, 26).LinkAsync();
        // Three media files plus four groups guarantee at least one full page for each theory
        // case.
        await NewMedialib(3);
        for (int i = 0; i < 4; i++) await NewGroup($"t7-page{i}", FreeChannel());
        // Every sub-command other than the group page is treated as a music list.
        bool music = sub != OnDemandSubCmd.GroupListPage;
        term.Send(CommandType.OnDemand, sub, (byte)pageIndex, (byte)pageSize);
        byte[]? reply = await term.ReceiveAsync(SimTerminal.Is(CommandType.OnDemand, sub));
        // 期望列表在回复之后读取（服务会为 IdCode 为 0 的媒体编码）
        List<int> all = music
            ? server.Db(sp => Repo<Media>(sp).Entities.OrderByDescending(m => m.MediaName).ToList()).Where(m => File.Exists(m.FilePath)).Select(m => m.IdCode).ToList()
            : server.Db(sp => Repo<Group>(sp).Entities.ToList()).OrderBy(g => g.Name).ThenBy(g => g.Id).Select(g => g.Channel).ToList();
        // Only music pages clamp an out-of-range index, to the last page. For example, with 5
        // media, page 200 and size 2: 5 < 400, so the page is (5-1)/2 = 2, the page holding the
        // fifth item. With page 1 and size 2, 5 < 2 is false and page 1 is kept. Group pages never
        // clamp.
        int page = music && all.Count < pageIndex * pageSize ? (all.Count - 1) / pageSize : pageIndex;

        byte[] data = CommandHandler.GetData(reply!);
        Assert.Equal(page, data[1]);
        // 各项：长度(2) 然后 音乐为 IdCode(2)，分区为 类型(1) 频道(2)
        var items = new List<int>();
        // Walks variable-length items from data[3]. Each item starts with a two-byte length
        // covering the rest of the item, so p advances by 2+length. Music reads the IdCode right
        // after the length, while groups skip one type byte before the channel.
        for (int p = 3; p < data.Length; p += 2 + CommandHandler.Convert2bitBack(data[p..(p + 2)]))
            items.Add(CommandHandler.Convert2bitBack(music ? data[(p + 2)..(p + 4)] : data[(p + 3)..(p + 5)]));
        Assert.Equal(all.Skip(page * pageSize).Take(pageSize), items);
        // data[2] holds the number of items actually returned on the page.
        Assert.Equal(items.Count, data[2]);
    }

    private async Task<Medialib> NewMedialib(int count)
    {
        // A four-character GUID suffix keeps library names unique across theory runs, since the
        // tests add libraries without removing them.
        var lib = new Medialib { Name = "t7-库" + Guid.NewGuid().ToString()[..4], Describe = "", Path = "" };
        await server.DbAsync(sp => Repo<Medialib>(sp).InsertNowAsync(lib));
        for (int i = 0; i < count; i++)
        {
            string path = Path.Combine(server.Folder.FullName, $"t7-{Guid.NewGuid()}.mp3");
            // A real one-byte file is written because the music queries only count media whose
            // FilePath exists.
            File.WriteAllBytes(path, [0]);
            var media = new Media
            {
                MediaName = $"t7-乐曲{i}-{Guid.NewGuid().ToString()[..4]}", FilePath = path, Type = "mp3", Artist = "", Size = "1", Time = "0",
                CreateTime = "", EditTime = "", MD5 = Guid.NewGuid().ToString(), Tag = "", IdCode = Random.Shared.Next(1000, 65000)
            };
            await server.DbAsync(sp => Repo<Media>(sp).InsertNowAsync(media));
            // Index is count-i, so the first media inserted gets the highest index. libNames is
            // ordered by Index, so it lists the media in reverse insertion order.
            await server.DbAsync(sp => Repo<MediaLibMedia>(sp).InsertNowAsync(new MediaLibMedia { MediaLibId = lib.Id, MediaId = media.Id, Index = count - i }));
        }
        return lib;
    }

    [Fact]
    public async Task OnDemandMusic_CountAllFramesMenuPageAndLibraryPage()
    {
        using var term = await new SimTerminal(server, 27).LinkAsync();
        Medialib lib = await NewMedialib(3);
        // Only media whose file still exists count, matching what the server reports for
        // MusicCount.
        List<Media> medias = server.Db(sp => Repo<Media>(sp).Entities.AsNoTracking().ToList()).Where(m => File.Exists(m.FilePath)).ToList();
        List<string> libNames = server.Db(sp => Repo<MediaLibMedia>(sp).Where(l => l.MediaLibId == lib.Id).OrderBy(l => l.Index).Select(l => l.Media.MediaName).ToList());

        term.Send(CommandType.OnDemand, OnDemandSubCmd.MusicCount);
        byte[]? count = await term.ReceiveAsync(SimTerminal.Is(CommandType.OnDemand, OnDemandSubCmd.MusicCount));
        Assert.Equal(medias.Count, CommandHandler.Convert2bitBack(CommandHandler.GetData(count!)[1..3]));

        // 无参数：第0帧为总帧数，其后每帧一首（UTF-8 名称）
        term.Send(CommandType.OnDemand, OnDemandSubCmd.MusicListUTF8);
        List<byte[]> frames = (await term.CollectAsync(1500)).Where(SimTerminal.Is(CommandType.OnDemand, OnDemandSubCmd.MusicListUTF8)).Select(CommandHandler.GetData).ToList();
        // Frame 0 holds the total frame count in data[3..5]. Exactly that many further frames must
        // follow, each carrying one UTF-8 name from data[9].
        int total = CommandHandler.Convert2bitBack(frames[0][3..5]);
        Assert.Equal(total + 1, frames.Count);
        // Superset requires every name found in the frames to be one of the new library's names.
        Assert.Superset(libNames.ToHashSet(), frames.Skip(1).Select(f => Encoding.UTF8.GetString(f[9..])).ToHashSet());

        var gb = Encoding.GetEncoding("GB2312");
        int libCount = server.Db(sp => Repo<Medialib>(sp).Count(l => true));
        // Requests the last 50-item page of libraries: with 73 libraries, (73-1)/50 = 1, the page
        // holding libraries 51 to 73. The menu bytes must contain the new library's GB2312 name.
        term.Send(CommandType.OnDemand, OnDemandSubCmd.MenuList, (byte)((libCount - 1) / 50), 50);
        byte[]? menu = await term.ReceiveAsync(SimTerminal.Is(CommandType.OnDemand, OnDemandSubCmd.MenuList));
        Assert.Contains(BitConverter.ToString(gb.GetBytes(lib.Name)), BitConverter.ToString(CommandHandler.GetData(menu!)));

        // The library ID travels as four bytes, followed by page 0 and page size 2. data[2]
        // reports 2 items.
        term.Send(CommandType.OnDemand, [OnDemandSubCmd.MusicListPage, .. CommandHandler.Convert4bit(lib.Id), 0, 2]);
        byte[]? page = await term.ReceiveAsync(SimTerminal.Is(CommandType.OnDemand, OnDemandSubCmd.MusicListPage));
        byte[] data = CommandHandler.GetData(page!);
        Assert.Equal(2, data[2]);
        // The first item's length sits at data[3..5]. Its name runs from data[7] up to 5+len, and
        // the second item's length follows at 5+len.
        int len = CommandHandler.Convert2bitBack(data[3..5]);
        Assert.Equal(libNames[0], gb.GetString(data[7..(5 + len)]));
        int len2 = CommandHandler.Convert2bitBack(data[(5 + len)..(7 + len)]);
        Assert.Equal(libNames[1], gb.GetString(data[(9 + len)..(7 + len + len2)]));
    }

    [Fact]
    public async Task Tcp_TermsThatSendTheirIdsAreLinked_AndAnsweredOverTheirOwnConnections()
    {
        // 两个终端同时保持 TCP 连接，各自的心跳都从自己的连接得到应答
        using var f = new SimTerminal(server, 28);
        using var g = new SimTerminal(server, 24);
        // Each TCP client is bound to its own loopback address, separate from the UDP terminals
        // used for enumeration.
        using var tcpF = new TcpClient(new IPEndPoint(IPAddress.Parse("127.0.0.29"), 0)) { NoDelay = true };
        using var tcpG = new TcpClient(new IPEndPoint(IPAddress.Parse("127.0.0.30"), 0)) { NoDelay = true };
        var links = new[] { (tcpF, await f.EnumerateAsync()), (tcpG, await g.EnumerateAsync()) };
        foreach (var (tcp, id) in links)
        {
            await tcp.ConnectAsync(server.CommandEndPoint);
            // The hello frame is two fixed bytes, the ID address as two bytes and two zero bytes.
            // It ties the connection to that ID.
            byte[] hello = [0xF0, 0x0F, .. CommandHandler.Convert2bit(id), 0, 0];
            await tcp.GetStream().WriteAsync(hello);
        }
        // Lets the server register both connections before heartbeats are sent.
        await Task.Delay(300);
        foreach (var (tcp, id) in links)
        {
            NetworkStream stream = tcp.GetStream();
            await stream.WriteAsync(CommandHandler.BuildHPBCP(HeadType.TermToHost, 0, id, CommandType.HeartbeatPacketControl, [0]));
            var buffer = new byte[1024];
            using var cts = new CancellationTokenSource(3000);
            int n = await stream.ReadAsync(buffer, cts.Token);
            // Looks for a reply frame starting 0xAA 0x66 whose command byte, six bytes in, is the
            // heartbeat. It must arrive on this terminal's own connection within 3 seconds.
            Assert.Contains(Enumerable.Range(0, n - 6), i => buffer[i] == 0xAA && buffer[i + 1] == 0x66 && buffer[i + 6] == CommandType.HeartbeatPacketControl);
        }
    }

    [Fact]
    public async Task ServerEnumerationBroadcasts_ReachTheConfiguredLoopbackEndpoint()
    {
        // ServerEnumWorker：每 5 秒向 MulticastAddress:CommandServerEnumPort 发带 gRPC 端口的枚举
        using var enumPort = new UdpClient(new IPEndPoint(IPAddress.Loopback, server.EnumPort));
        UdpReceiveResult got = await enumPort.ReceiveAsync(new CancellationTokenSource(7000).Token);
        Assert.True(SimTerminal.Is(CommandType.Config, ConfigType.SelfEnum)(got.Buffer));
        // The server's own enumeration carries its gRPC port in data[1..3].
        Assert.Equal(server.GrpcPort, CommandHandler.Convert2bitBack(CommandHandler.GetData(got.Buffer)[1..3]));

        // SystemInitialize：开机后 10 秒内每 0.5 秒向 MulticastAddress:CommandMulticastPort 发扫描枚举（端口 0）；重新启动它
        using var multicast = new UdpClient(new IPEndPoint(IPAddress.Loopback, server.MulticastPort));
        // The SystemInitialize hosted service is started again, so its start-up scan burst is sent
        // while this test listens.
        IHostedService init = server.Host.Services.GetServices<IHostedService>().OfType<SystemInitialize>().Single();
        await init.StartAsync(CancellationToken.None);
        got = await multicast.ReceiveAsync(new CancellationTokenSource(3000).Token);
        Assert.True(SimTerminal.Is(CommandType.Config, ConfigType.SelfEnum)(got.Buffer));
        // The start-up scan carries 0 in place of a port.
        Assert.Equal(0, CommandHandler.Convert2bitBack(CommandHandler.GetData(got.Buffer)[1..3]));
    }

    [Fact]
    public async Task SystemInitialize_WithoutMulticastPort_ScansOnTheDefaultPort()
    {
        // 未设置 CommandMulticastPort：开机扫描发往默认端口 10002（地址仍为回环）
        using var multicast = new UdpClient(new IPEndPoint(IPAddress.Loopback, 10002));
        IConfiguration config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["MulticastAddress"] = "127.0.0.1" }).Build();
        // Builds a separate SystemInitialize from a configuration holding only MulticastAddress,
        // so the port falls back to its default. It is stopped after one datagram arrives.
        var init = ActivatorUtilities.CreateInstance<SystemInitialize>(server.Host.Services, new ConfigurantionHandler(config));
        await init.StartAsync(CancellationToken.None);
        UdpReceiveResult got = await multicast.ReceiveAsync(new CancellationTokenSource(3000).Token);
        await init.StopAsync(CancellationToken.None);
        Assert.True(SimTerminal.Is(CommandType.Config, ConfigType.SelfEnum)(got.Buffer));
    }

    [Fact]
    public async Task Heartbeat_StatusBitsGiveAppliedSpeakOrIdle()
    {
        using var term = await new SimTerminal(server, 31).LinkAsync();
        // Each pair maps a heartbeat status byte to the SpeakStatus the term service must show
        // afterwards. Waiting for the heartbeat answer first ensures the status was processed
        // before it is read.
        foreach (var (bits, status) in new[] { (0b10, SpeakStatus.Applied), (0b100, SpeakStatus.Speak), (0, SpeakStatus.Idle) })
        {
            term.Send(CommandType.HeartbeatPacketControl, (byte)bits);
            Assert.NotNull(await term.ReceiveAsync(SimTerminal.Is(CommandType.HeartbeatPacketControl)));
            Assert.Equal(status, server.Db(sp => sp.GetRequiredService<ITermService>().Terms.First(t => t.IdAddress == term.IdAddress).SpeakStatus));
        }
    }

    [Fact]
    public async Task FailingHandlers_DoNotStopTheServer()
    {
        // 短的 ID 编址与分区应答、最大音量设置为空时的按需音量：处理出错只记日志，服务器照常应答
        using var term = await new SimTerminal(server, 32).LinkAsync();
        // A one-byte ID-coding answer and a one-byte area answer are shorter than those handlers
        // expect.
        term.Send(CommandType.IDCoddingControl, 1);
        term.Send(CommandType.AreaGroupControl, 0x10);
        string max = server.Db(sp => Repo<SysConfig>(sp).First(c => c.Name == "MaxVolume").Value);
        // An empty MaxVolume is set so the on-demand volume handler has no usable maximum. The
        // original value is restored in finally.
        await SetConfig("MaxVolume", "");
        try
        {
            term.Send(CommandType.OnDemand, [OnDemandSubCmd.SetVolume, OnDemandSubCmd.TermCode, .. CommandHandler.Convert2bit(term.IdAddress), 50]);
            await Task.Delay(500);
        }
        finally
        {
            await SetConfig("MaxVolume", max);
        }
        // The server must still answer a heartbeat after the failing handlers.
        term.Send(CommandType.HeartbeatPacketControl, 0);
        Assert.NotNull(await term.ReceiveAsync(SimTerminal.Is(CommandType.HeartbeatPacketControl)));
    }

    [Fact]
    public async Task TcpEnumerations_FromTwoTermsAtOnce_AreAllStored()
    {
        // TCP 终端共用一组控制器，各连接在自己的线程上处理：同时到达的新终端枚举都入库并得到编号（回复经 UDP 发往连接的地址）
        using var first = new SimTerminal(server, 35);
        await first.EnumerateAsync();
        var links = new List<(TcpClient Tcp, UdpClient Udp)>();
        for (int k = 0; k < 2; k++)
        {
            var tcp = new TcpClient(new IPEndPoint(IPAddress.Parse($"127.0.0.{33 + k}"), 0)) { NoDelay = true };
            await tcp.ConnectAsync(server.CommandEndPoint);
            links.Add((tcp, new UdpClient((IPEndPoint)tcp.Client.LocalEndPoint!)));
        }
        int[] answered = await Task.WhenAll(links.Select(l => Task.Run(async () =>
        {
            int n = 0;
            for (int i = 0; i < 10; i++)
            {
                // Each enumeration uses 12 bytes of a new GUID as the serial number, so every one
                // is a new terminal that needs a fresh number.
                await l.Tcp.GetStream().WriteAsync(CommandHandler.BuildHPBCP(HeadType.TermToHost, 0, 0, CommandType.Config, EnumData(Guid.NewGuid().ToByteArray()[..12], 1010, 50, 1)));
                using var cts = new CancellationTokenSource(5000);
                try
                {
                    // Discards unrelated datagrams until an enum result arrives. A 5-second
                    // timeout is caught and simply leaves that attempt uncounted.
                    while (!SimTerminal.IsEnumResult((await l.Udp.ReceiveAsync(cts.Token)).Buffer)) { }
                    n++;
                }
                catch (OperationCanceledException) { }
            }
            return n;
        })));
        links.ForEach(l => { l.Tcp.Dispose(); l.Udp.Dispose(); });
        // Both connections must get all ten enumerations answered.
        Assert.Equal(new[] { 10, 10 }, answered);
    }
}

/*
 * Exercises the user, term and group gRPC services over the fixture's channel, using simulated
 * terminals to observe the frames each call pushes to devices. Each test logs in first and passes
 * the returned metadata on every call. Calls that change volume answer at once, while group and EQ
 * changes wait in the command queue until the terminal's next heartbeat, which is why the tests
 * send heartbeats before collecting frames. The tests share the fixture's database and
 * configuration: they use GUID-based names, delete the users they add and write back the multicast
 * settings they override.
 */
using Google.Protobuf;
using Grpc.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Furion.DatabaseAccessor;
using Swan.IPCAS.Command;
using Swan.IPCAS.Protobuf;
using Swan.IPCAS.Server.Core.Utils;
using Swan.IPCAS.Server.Database.Entitys.Account;
using Swan.IPCAS.Server.Database.Entitys.Terms;
using Xunit;

namespace Swan.IPCAS.Tests.Server;

/// <summary>
/// 用户、终端、群组的 gRPC 管理（UserRpc / TermRpc / GroupRpc）
/// </summary>
[Collection("Server")]
public class UserTermGroupRpcTests(ServerFixture server)
{
    [Fact]
    public async Task Users_LoginCheckPasswordsAddListAssignDelete()
    {
        Metadata auth = await server.LoginAsync();
        var users = new UserRpc.UserRpcClient(server.Channel);
        // AdminCheck succeeds only with the correct admin password.
        Assert.True((await users.AdminCheckAsync(new CheckRequest { AdminName = "admin", AdminPass = "admin" }, auth)).IsSuccess);
        Assert.False((await users.AdminCheckAsync(new CheckRequest { AdminName = "admin", AdminPass = "x" }, auth)).IsSuccess);

        // 新增用户；同名被拒
        string name = "u" + Guid.NewGuid().ToString("N")[..8];
        var prop = new UserProp { Account = name, Name = name, Password = "p1", UserType = (int)UserType.User };
        AddUserReply added = await users.AddUserAsync(new AddUserRequest { User = prop }, auth);
        Assert.True(added.IsSuccess, added.Error.ToString());
        // Adding the same account again must fail with SameName, not a generic error.
        AddUserReply same = await users.AddUserAsync(new AddUserRequest { User = prop }, auth);
        Assert.Equal(AddUserReply.Types.UserError.SameName, same.Error);
        LoginReply login = await users.LoginAsync(new LoginRequest { UserName = name, Password = "p1" });
        Assert.True(login.IsSuccess);
        // Login returns the user with an empty password field.
        Assert.Equal("", login.User.Password);
        UserProp me = login.User;

        // 本人改密码（旧密码须对），管理员改密码（管理员密码须对）
        Assert.False((await users.EditPassAsync(new EditPassRequest { User = me, OldPass = "bad", NewPass = "p2" }, auth)).IsSuccess);
        Assert.True((await users.EditPassAsync(new EditPassRequest { User = me, OldPass = "p1", NewPass = "p2" }, auth)).IsSuccess);
        Assert.False((await users.EditPassAsync(new EditPassRequest { User = me, IsAdmin = true, AdminName = "admin", AdminPass = "bad", NewPass = "p3" }, auth)).IsSuccess);
        Assert.True((await users.EditPassAsync(new EditPassRequest { User = me, IsAdmin = true, AdminName = "admin", AdminPass = "admin", NewPass = "p3" }, auth)).IsSuccess);
        Assert.True((await users.LoginAsync(new LoginRequest { UserName = name, Password = "p3" })).IsSuccess);

        // 分配终端
        using var t1 = new SimTerminal(server, 110);
        using var t2 = new SimTerminal(server, 111);
        await t1.EnumerateAsync();
        await t2.EnumerateAsync();
        int[] termIds = server.Db(s => s.GetRequiredService<IRepository<Swan.IPCAS.Server.Database.Entitys.Terms.Term>>().Entities
            .Where(t => t.IdAddress == t1.IdAddress || t.IdAddress == t2.IdAddress).Select(t => t.Id).ToArray());
        Assert.Equal(2, termIds.Length);
        // The second TermConfig call replaces the user's terms rather than adding to them, so the
        // listing afterwards holds only termIds[0]. An unknown user ID (-1) must fail.
        Assert.True((await users.TermConfigAsync(new TermConifgRequset { User = me, Terms = { termIds } }, auth)).IsSuccess);
        Assert.True((await users.TermConfigAsync(new TermConifgRequset { User = me, Terms = { termIds[0] } }, auth)).IsSuccess);
        Assert.False((await users.TermConfigAsync(new TermConifgRequset { User = new UserProp { Id = -1 }, Terms = { termIds[0] } }, auth)).IsSuccess);
        UserProp listed = (await users.AllUserAsync(new GetRequest(), auth)).Users.Single(u => u.Id == me.Id);
        Assert.Equal(new[] { termIds[0] }, listed.Terms.Select(t => t.TermId));

        // 试用（无加密狗）上限：用户数达 5 后不能再加
        for (int i = 0; server.Db(s => s.GetRequiredService<IRepository<User>>().Entities.Count()) < 5; i++)
        {
            Assert.True((await users.AddUserAsync(new AddUserRequest { User = new UserProp { Account = name + i, Name = name + i, Password = "p", UserType = (int)UserType.User } }, auth)).IsSuccess);
        }
        AddUserReply max = await users.AddUserAsync(new AddUserRequest { User = new UserProp { Account = name + "max", Password = "p", UserType = (int)UserType.User } }, auth);
        Assert.Equal(AddUserReply.Types.UserError.Max, max.Error);

        // 删除：管理员密码错误不删；管理员保留
        UserProp admin = (await users.AllUserAsync(new GetRequest(), auth)).Users.Single(u => u.Account == "admin");
        // The same request is first sent with a wrong admin password, which must delete nothing,
        // and then with the right one. The admin account listed in it must survive.
        var delete = new DeleteUsersRequest { AdminName = "admin", AdminPass = "bad", Users = { me, admin } };
        Assert.False((await users.DeleteUsersAsync(delete, auth)).IsSuccess);
        delete.AdminPass = "admin";
        Assert.True((await users.DeleteUsersAsync(delete, auth)).IsSuccess);
        var left = (await users.AllUserAsync(new GetRequest(), auth)).Users;
        Assert.DoesNotContain(left, u => u.Id == me.Id);
        Assert.Contains(left, u => u.Id == admin.Id);
        // 其余新增用户删去，为其他测试留出余量
        var mine = left.Where(u => u.Account.StartsWith(name)).ToList();
        Assert.True((await users.DeleteUsersAsync(new DeleteUsersRequest { AdminName = "admin", AdminPass = "admin", Users = { mine } }, auth)).IsSuccess);
    }

    [Fact]
    public async Task Terms_VolumeUpdateIntercomAlarmImageFirmwareDeleteScan()
    {
        Metadata auth = await server.LoginAsync();
        var terms = new TermRpc.TermRpcClient(server.Channel);
        using var a = await new SimTerminal(server, 112).LinkAsync();
        using var b = await new SimTerminal(server, 113).LinkAsync();
        // TermOf reloads by serial number with EQ rows included, so each call shows the database
        // state after the preceding RPC.
        Term ta = TermOf(a), tb = TermOf(b);

        // 音量：存库并立即下发
        Assert.True((await terms.SetVolumeAsync(new TermInfo { Id = ta.Id, IdAddress = a.IdAddress, Volume = 30 }, auth)).IsSuccess);
        // The volume frame must carry 30 in data[1]. The row is also checked, since SetVolume both
        // stores and sends.
        Assert.NotNull(await a.ReceiveAsync(f => SimTerminal.Is(CommandType.Config, ConfigType.VolConfig)(f) && CommandHandler.GetData(f)[1] == 30));
        Assert.Equal(30, TermOf(a).Volume);

        // 更新：名称、音量、分组、EQ；分组与 EQ 命令入队，随下次心跳下发
        var groups = new GroupRpc.GroupRpcClient(server.Channel);
        string gname = "g" + Guid.NewGuid().ToString("N")[..8];
        // Channel 7 gives port 30007, which the queued area-group frame must carry.
        Assert.True((await groups.SaveGroupDataAsync(new GroupData { Name = gname, Channel = 7, UserId = 1 }, auth)).IsSuccess);
        GroupData group = (await groups.GetGroupsAsync(new GetGroupsRequest(), auth)).Groups.Single(g => g.Name == gname);
        TermInfo info = (await groups.GetAllGroupAndTermAsync(new GetRequest(), auth)).Terms.Single(t => t.Id == ta.Id);
        info.Name = "renamed";
        info.Volume = 40;
        info.Group = group;
        // Marks the EQ entry named 1 as current with value 20. The EQ2 frame sent after the
        // heartbeat must carry 20 in data[2].
        EQ eq = info.EQ.First(e => e.Name == 1);
        eq.Value = 20;
        eq.Current = true;
        Assert.True((await terms.UpdateTermInfoAsync(info, auth)).IsSuccess);
        Assert.NotNull(await a.ReceiveAsync(f => SimTerminal.Is(CommandType.Config, ConfigType.VolConfig)(f) && CommandHandler.GetData(f)[1] == 40));
        a.Send(CommandType.HeartbeatPacketControl, 0);
        var sent = await a.CollectAsync(1000);
        Assert.Contains(sent, f => SimTerminal.Is(CommandType.AreaGroupControl)(f) && CommandHandler.Convert2bitBack(CommandHandler.GetData(f)[1..3]) == 30007);
        Assert.Contains(sent, f => SimTerminal.Is(CommandType.Config, ConfigType.EQ2)(f) && CommandHandler.GetData(f)[2] == 20);
        Term updated = TermOf(a);
        Assert.Equal(("renamed", 40, group.Id), (updated.Name, updated.Volume, updated.GroupId));
        Assert.Equal(20, updated.EQ.Single(e => e.Id == eq.Id).Value);
        // An unknown term ID must be rejected.
        Assert.False((await terms.UpdateTermInfoAsync(new TermInfo { Id = -1 }, auth)).IsSuccess);

        // 对讲：编码终端的目标列表（终端 b 与组）随心跳下发
        var intercom = new SetIntercomInfoRequest { SourceId = ta.Id };
        intercom.IntercomInfos.Add(new IntercomInfo { IsTerm = true, TargetId = tb.Id, Index = 0 });
        intercom.IntercomInfos.Add(new IntercomInfo { IsTerm = false, TargetId = group.Id, Index = 1 });
        Assert.True((await terms.SetIntercomAsync(intercom, auth)).IsSuccess);
        a.Send(CommandType.HeartbeatPacketControl, 0);
        byte[]? targets = await a.ReceiveAsync(SimTerminal.Is(CommandType.Config, ConfigType.Intercom));
        Assert.NotNull(targets);
        byte[] data = CommandHandler.GetData(targets);
        Assert.Equal(2, data[1]);
        // The intercom frame has the entry count in data[1], then 9-byte entries from data[2]: a
        // type byte, the ID in the next two bytes and the port in the two bytes at offset 7. So
        // the second entry starts at 11, with its ID at 12..14 and its port at 18..20.
        Assert.Equal((0, b.IdAddress, b.EndPoint.Port), (data[2], CommandHandler.Convert2bitBack(data[3..5]), CommandHandler.Convert2bitBack(data[9..11])));
        Assert.Equal((1, group.Id, 30007), (data[11], CommandHandler.Convert2bitBack(data[12..14]), CommandHandler.Convert2bitBack(data[18..20])));

        // 告警：b 上报，a 收到开始；停止告警下发到两者；告警日志一页
        b.Send(CommandType.AlarmControl, AlarmBuilder.AlarmStart);
        Assert.NotNull(await a.ReceiveAsync(SimTerminal.Is(CommandType.AlarmControl, AlarmBuilder.AlarmStart)));
        Assert.True((await terms.StopAlarmAsync(new AlarmRequest(), auth)).IsSuccess);
        Assert.NotNull(await a.ReceiveAsync(SimTerminal.Is(CommandType.AlarmControl, AlarmBuilder.AlarmStop)));
        Assert.NotNull(await b.ReceiveAsync(SimTerminal.Is(CommandType.AlarmControl, AlarmBuilder.AlarmStop)));
        // 日志由告警处理异步写入
        PagedListDto log = new();
        // Polls the first log page up to 20 times at 100 ms intervals until an entry for b
        // appears.
        for (int i = 0; i < 20 && !log.Items.Any(l => l.Unpack<AlarmLogDto>().TermId == tb.Id); i++)
        {
            await Task.Delay(100);
            log = await terms.GetLogAsync(new GetLogRequest { PageIndex = 1, PageSize = 50 }, auth);
        }
        Assert.True(log.Success);
        Assert.Contains(log.Items.Select(i => i.Unpack<AlarmLogDto>()), l => l.TermId == tb.Id);

        // LED 图片：开始、3 包数据、结束
        Assert.True((await terms.SetImageAsync(new SetImageRequest { Buffer = ByteString.CopyFrom(new byte[25000]), Width = 64, Height = 32, IdAddress = a.IdAddress }, auth)).IsSuccess);
        // A 25000-byte image is expected as one start frame, three data frames and one end frame,
        // in that order.
        var image = (await a.CollectAsync(1000)).Where(SimTerminal.Is(CommandType.Config)).Select(f => CommandHandler.GetData(f)[0]).ToList();
        Assert.Equal(new byte[] { ConfigType.ImageStart, ConfigType.ImageData, ConfigType.ImageData, ConfigType.ImageData, ConfigType.ImageEnd }, image);

        // 固件升级：进度流，开始、3 包、结束
        info = (await groups.GetAllGroupAndTermAsync(new GetRequest(), auth)).Terms.Single(t => t.Id == ta.Id);
        // The firmware stream reports progress 1, 2, 3 and then an end message. The terminal must
        // receive type bytes 1, then 2 three times, then 3.
        var firmware = terms.UpdateSoftwave(new UpdateSoftwaveRequest { TermInfos = { info }, DataLen = 2500, Data = ByteString.CopyFrom(new byte[2500]) }, auth);
        var progress = new List<UpdateSoftwaveReply>();
        await foreach (var r in firmware.ResponseStream.ReadAllAsync()) progress.Add(r);
        Assert.Equal(new[] { 1, 2, 3 }, progress.Where(p => !p.IsEnd).Select(p => p.Current));
        Assert.True(progress.Last().IsEnd);
        var packets = (await a.CollectAsync(1000)).Where(SimTerminal.Is(CommandType.UpdateTerm)).Select(f => CommandHandler.GetData(f)[0]).ToList();
        Assert.Equal(new byte[] { 1, 2, 2, 2, 3 }, packets);

        // 删除 b：退出地址（逻辑删除），a 的对讲列表重发，b 的地址为 0
        Assert.True((await terms.DelTermInfoAsync(new TermInfo { Id = tb.Id }, auth)).IsSuccess);
        // The deleted term stays in the table with address 0. The intercom list is resent with the
        // same two entries, and the deleted target's ID now reads 0.
        Assert.Equal(0, TermOf(b).IdAddress);
        a.Send(CommandType.HeartbeatPacketControl, 0);
        targets = await a.ReceiveAsync(SimTerminal.Is(CommandType.Config, ConfigType.Intercom));
        data = CommandHandler.GetData(targets!);
        Assert.Equal((2, 0), (data[1], CommandHandler.Convert2bitBack(data[3..5])));

        // 改地址（分组保存重载终端缓存之后）：向终端自己的地址下发枚举命令，终端重新枚举得到新地址
        Assert.True((await groups.SaveGroupDataAsync(new GroupData { Name = gname + "b", Channel = 8, UserId = 1 }, auth)).IsSuccess);
        info = (await groups.GetAllGroupAndTermAsync(new GetRequest(), auth)).Terms.Single(t => t.Id == ta.Id);
        // Picks an address in the 60000 range from the current one: an address of 1234 becomes
        // 60234.
        info.IdAddress = 60000 + a.IdAddress % 1000;
        Assert.True((await terms.UpdateTermInfoAsync(info, auth)).IsSuccess);
        // Changing the address sends an enumeration command to the terminal. Re-enumerating then
        // returns the stored new address.
        Assert.NotNull(await a.ReceiveAsync(SimTerminal.Is(CommandType.Config, ConfigType.SelfEnum)));
        Assert.Equal(info.IdAddress, await a.EnumerateAsync());

        // 扫描：多播地址指向模拟终端，进度流与枚举命令
        using var scanned = new SimTerminal(server, 114);
        var config = server.Host.Services.GetRequiredService<IConfiguration>();
        // Points the multicast address and send port at the simulated terminal for the scan. The
        // finally block writes fixed values back so later tests use them.
        config["MulticastAddress"] = "127.0.0.114";
        config["CommandSendPort"] = scanned.EndPoint.Port.ToString();
        try
        {
            using var cts = new CancellationTokenSource();
            var scan = terms.ScanStream(new GetRequest(), auth, cancellationToken: cts.Token);
            Assert.True(await scan.ResponseStream.MoveNext());
            // The first progress message reports count 1 of 6.
            Assert.Equal((1, 6), (scan.ResponseStream.Current.Count, scan.ResponseStream.Current.Taltal));
            // The scan enumeration is addressed to target 0xFFFF.
            Assert.NotNull(await scanned.ReceiveAsync(f => SimTerminal.Is(CommandType.Config, ConfigType.SelfEnum)(f) && CommandHandler.GetTargetId(f) == 0xFFFF));
            cts.Cancel();
        }
        finally
        {
            config["MulticastAddress"] = "127.0.0.1";
            config["CommandSendPort"] = "50912";
        }
    }

    [Fact]
    public async Task Groups_SaveGetUpdateVolumeStatusListDelete()
    {
        Metadata auth = await server.LoginAsync();
        var groups = new GroupRpc.GroupRpcClient(server.Channel);
        using var a = await new SimTerminal(server, 120).LinkAsync();
        using var b = await new SimTerminal(server, 121).LinkAsync();
        Term ta = TermOf(a), tb = TermOf(b);
        using var cts = new CancellationTokenSource(10000);
        // Opens the status stream before any change, so the later volume update is delivered on
        // it.
        var status = groups.UpdateStatusStream(new GetRequest(), auth, cancellationToken: cts.Token);

        // 保存：端口 = 通道 + 30000，终端移入并收到通道
        string name = "g" + Guid.NewGuid().ToString("N")[..8];
        var save = new GroupData { Name = name, Channel = 9, UserId = 1, TermInfos = { new TermInfo { Id = ta.Id }, new TermInfo { Id = tb.Id } } };
        // A group with no owning user must be rejected.
        Assert.False((await groups.SaveGroupDataAsync(new GroupData { Name = name, Channel = 9 }, auth)).IsSuccess); // 无所属用户
        Assert.True((await groups.SaveGroupDataAsync(save, auth)).IsSuccess);
        GroupData group = (await groups.GetGroupsAsync(new GetGroupsRequest(), auth)).Groups.Single(g => g.Name == name);
        Assert.Equal(30009, group.Port);
        Assert.Equal(new[] { ta.Id, tb.Id }, group.TermInfos.Select(t => t.Id).Order());
        Assert.Equal(ta.EQ.Count, group.TermInfos.Single(t => t.Id == ta.Id).EQ.Count);
        Assert.Equal(group.Id, TermOf(b).GroupId);
        // ChannelSentAsync triggers a heartbeat and reads back the port from the queued area-group
        // frame: channel 9 gives 30009.
        Assert.Equal(30009, await ChannelSentAsync(b));

        // 修改（取单个分组的完整数据）：通道 10，只留 a；b 退出并收到通道 0
        group = (await groups.GetGroupDataAsync(new GetGroupRequest { Id = group.Id }, auth)).Group;
        group.Channel = 10;
        group.TermInfos.Clear();
        group.TermInfos.Add(new TermInfo { Id = ta.Id });
        // The update keeps only a, so b leaves the group and is sent port 30000, which stands for
        // channel 0.
        Assert.True((await groups.UpdateGroupDataAsync(group, auth)).IsSuccess);
        GroupData one = (await groups.GetGroupDataAsync(new GetGroupRequest { Id = group.Id }, auth)).Group;
        Assert.Equal((30010, ta.Id), (one.Port, one.TermInfos.Single().Id));
        Assert.Null(TermOf(b).GroupId);
        Assert.Equal(30010, await ChannelSentAsync(a));
        Assert.Equal(30000, await ChannelSentAsync(b));

        // 组音量：终端存库、立即下发，状态流收到更新
        Assert.True((await groups.SetVolumeAsync(new GroupData { Id = group.Id, Volume = 33 }, auth)).IsSuccess);
        Assert.NotNull(await a.ReceiveAsync(f => SimTerminal.Is(CommandType.Config, ConfigType.VolConfig)(f) && CommandHandler.GetData(f)[1] == 33));
        Assert.Equal(33, TermOf(a).Volume);
        // Reads status updates until the volume update for a arrives. The next assertion requires
        // that the loop ended through the break before the 10-second token fired.
        while (await status.ResponseStream.MoveNext(cts.Token))
        {
            UpdateStatusReply r = status.ResponseStream.Current;
            if (r.Type == ReplyType.VolumeUpdated && r.UpdateItem.Unpack<TermInfo>().Id == ta.Id) break;
        }
        Assert.False(cts.IsCancellationRequested);

        // 组与终端：一次与流
        GetGroupsAndTermsReply all = await groups.GetAllGroupAndTermAsync(new GetRequest(), auth);
        Assert.Equal(ta.Id, all.Groups.Single(g => g.Id == group.Id).TermInfos.Single().Id);
        Assert.Contains(all.Terms, t => t.Id == tb.Id);
        // Only the stream's first message is checked. Cancelling the token afterwards also ends
        // the status stream opened with the same token.
        var stream = groups.GetAllGroupAndTermStream(new GetRequest(), auth, cancellationToken: cts.Token);
        Assert.True(await stream.ResponseStream.MoveNext(cts.Token));
        Assert.Contains(stream.ResponseStream.Current.Groups, g => g.Id == group.Id);
        cts.Cancel();

        // 删除：终端退出并收到通道 0
        Assert.True((await groups.DelGroupDataAsync(new GroupData { Id = group.Id }, auth)).IsSuccess);
        // After deletion the single-group lookup returns no group, and the term loses its group
        // both in the database and in the combined listing.
        Assert.Null((await groups.GetGroupDataAsync(new GetGroupRequest { Id = group.Id }, auth)).Group);
        Assert.Null(TermOf(a).GroupId);
        Assert.Null((await groups.GetAllGroupAndTermAsync(new GetRequest(), auth)).Terms.Single(t => t.Id == ta.Id).Group);
        Assert.Equal(30000, await ChannelSentAsync(a));
    }

    /// <summary>
    /// 心跳后收到的通道命令（端口 = 通道 + 30000）
    /// </summary>
    private static async Task<int?> ChannelSentAsync(SimTerminal t)
    {
        // Relies on the heartbeat to flush queued commands. It returns null when no area-group
        // frame arrives, otherwise the port from data[1..3].
        t.Send(CommandType.HeartbeatPacketControl, 0);
        byte[]? f = await t.ReceiveAsync(SimTerminal.Is(CommandType.AreaGroupControl));
        return f == null ? null : CommandHandler.Convert2bitBack(CommandHandler.GetData(f)[1..3]);
    }

    private Term TermOf(SimTerminal t)
    {
        string sn = Convert.ToBase64String(t.SN);
        // Single throws unless exactly one row has this Base64 serial number.
        return server.Db(s => s.GetRequiredService<IRepository<Term>>().Entities.AsNoTracking().Include(x => x.EQ).Single(x => x.SNCode == sn));
    }

    [Fact]
    public async Task Users_PasswordsStoredHashedNotListed()
    {
        Metadata auth = await server.LoginAsync();
        var users = new UserRpc.UserRpcClient(server.Channel);
        string name = "h" + Guid.NewGuid().ToString("N")[..8];
        Assert.True((await users.AddUserAsync(new AddUserRequest { User = new UserProp { Account = name, Name = name, Password = "p1", UserType = (int)UserType.User } }, auth)).IsSuccess);
        string Stored(string account) => server.Db(s => s.GetRequiredService<IRepository<User>>().Entities.AsNoTracking().Single(u => u.Account == account).Password);

        // 库中不是可逆的 Base64；初始 admin 的 Base64 密码登录后改存散列
        Assert.NotEqual(Convert.ToBase64String("p1"u8.ToArray()), Stored(name));
        Assert.NotEqual("YWRtaW4=", Stored("admin"));
        UserProp me = (await users.LoginAsync(new LoginRequest { UserName = name, Password = "p1" })).User;
        Assert.True((await users.EditPassAsync(new EditPassRequest { User = me, OldPass = "p1", NewPass = "p2" }, auth)).IsSuccess);
        Assert.NotEqual(Convert.ToBase64String("p2"u8.ToArray()), Stored(name));

        // 用户列表不带密码
        var all = (await users.AllUserAsync(new GetRequest(), auth)).Users;
        // Every listed user must have an empty password field.
        Assert.All(all, u => Assert.Equal("", u.Password));
        Assert.True((await users.DeleteUsersAsync(new DeleteUsersRequest { AdminName = "admin", AdminPass = "admin", Users = { all.Where(u => u.Account == name) } }, auth)).IsSuccess);
    }

    [Fact]
    public async Task Groups_StatusStreamKeepsConcurrentUpdates()
    {
        using var cts = new CancellationTokenSource(10000);
        var status = new GroupRpc.GroupRpcClient(server.Channel).UpdateStatusStream(new GetRequest(), await server.LoginAsync(), cancellationToken: cts.Token);
        // 等到流已订阅：反复通知直到收到第一条
        using var ready = new CancellationTokenSource();
        // Subscription time is unknown, so a background loop sends dummy updates (ID -1) every 50
        // ms until the first one is read, then stops.
        _ = Task.Run(async () => { while (!ready.IsCancellationRequested) { DataUpdateDelegate.InvokeStatus(ReplyType.VolumeUpdated, new TermInfo { Id = -1 }); await Task.Delay(50); } });
        Assert.True(await status.ResponseStream.MoveNext(cts.Token));
        ready.Cancel();

        // 多个线程同时通知：逐条写入，一条不丢
        int id = Random.Shared.Next(500000, 600000), got = 0;
        // Fires 1000 status notifications from parallel threads. The loop then counts updates
        // carrying that ID until all 1000 are read.
        Parallel.For(0, 1000, _ => DataUpdateDelegate.InvokeStatus(ReplyType.VolumeUpdated, new TermInfo { Id = id }));
        while (got < 1000 && await status.ResponseStream.MoveNext(cts.Token))
        {
            if (status.ResponseStream.Current.UpdateItem.Unpack<TermInfo>().Id == id) got++;
        }
        cts.Cancel();
    }
}

using Grpc.Core;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Furion.DatabaseAccessor;
using Swan.IPCAS.Command;
using Swan.IPCAS.Protobuf;
using Swan.IPCAS.Server.Database.Entitys.Account;
using Xunit;

namespace Swan.IPCAS.Tests.Server;

/// <summary>
/// 用户、终端、群组的 gRPC 管理（UserRpc / TermRpc / GroupRpc）
/// </summary>
[Collection("Server")]
public class UserTermGroupRpcTests(ServerFixture server)
{
    private T Scoped<T>(Func<IServiceProvider, T> read)
    {
        using var scope = server.Host.Services.CreateScope();
        return read(scope.ServiceProvider);
    }

    [Fact]
    public async Task Users_LoginCheckPasswordsAddListAssignDelete()
    {
        Metadata auth = await server.LoginAsync();
        var users = new UserRpc.UserRpcClient(server.Channel);
        Assert.True((await users.AdminCheckAsync(new CheckRequest { AdminName = "admin", AdminPass = "admin" }, auth)).IsSuccess);
        Assert.False((await users.AdminCheckAsync(new CheckRequest { AdminName = "admin", AdminPass = "x" }, auth)).IsSuccess);

        // 新增用户；同名被拒
        string name = "u" + Guid.NewGuid().ToString("N")[..8];
        var prop = new UserProp { Account = name, Name = name, Password = "p1", UserType = (int)UserType.User };
        AddUserReply added = await users.AddUserAsync(new AddUserRequest { User = prop }, auth);
        Assert.True(added.IsSuccess, added.Error.ToString());
        AddUserReply same = await users.AddUserAsync(new AddUserRequest { User = prop }, auth);
        Assert.Equal(AddUserReply.Types.UserError.SameName, same.Error);
        LoginReply login = await users.LoginAsync(new LoginRequest { UserName = name, Password = "p1" });
        Assert.True(login.IsSuccess);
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
        int[] termIds = Scoped(s => s.GetRequiredService<IRepository<Swan.IPCAS.Server.Database.Entitys.Terms.Term>>().Entities
            .Where(t => t.IdAddress == t1.IdAddress || t.IdAddress == t2.IdAddress).Select(t => t.Id).ToArray());
        Assert.Equal(2, termIds.Length);
        Assert.True((await users.TermConfigAsync(new TermConifgRequset { User = me, Terms = { termIds } }, auth)).IsSuccess);
        Assert.True((await users.TermConfigAsync(new TermConifgRequset { User = me, Terms = { termIds[0] } }, auth)).IsSuccess);
        UserProp listed = (await users.AllUserAsync(new GetRequest(), auth)).Users.Single(u => u.Id == me.Id);
        Assert.Equal(new[] { termIds[0] }, listed.Terms.Select(t => t.TermId));

        // 试用（无加密狗）上限：用户数达 5 后不能再加
        for (int i = 0; Scoped(s => s.GetRequiredService<IRepository<User>>().Entities.Count()) < 5; i++)
        {
            Assert.True((await users.AddUserAsync(new AddUserRequest { User = new UserProp { Account = name + i, Name = name + i, Password = "p", UserType = (int)UserType.User } }, auth)).IsSuccess);
        }
        AddUserReply max = await users.AddUserAsync(new AddUserRequest { User = new UserProp { Account = name + "max", Password = "p", UserType = (int)UserType.User } }, auth);
        Assert.Equal(AddUserReply.Types.UserError.Max, max.Error);

        // 删除：管理员密码错误不删；管理员保留
        UserProp admin = (await users.AllUserAsync(new GetRequest(), auth)).Users.Single(u => u.Account == "admin");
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
}

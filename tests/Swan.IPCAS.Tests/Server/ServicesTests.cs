/*
 * Exercises the server's term, command, media, group and configuration services against the SQLite
 * database of the shared running host. Each step resolves its service or repository from a fresh
 * DI scope through InScope. No change tracker carries entities from one step to the next, so reads
 * see only what was saved. Because all tests share one database, each test creates its own rows
 * with unique serial numbers, paths, MD5 values and names, and puts back any setting it changes.
 */
using Furion.DatabaseAccessor;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Swan.IPCAS.Server.Database.Entitys.Command;
using Swan.IPCAS.Server.Database.Entitys.Conf;
using Swan.IPCAS.Server.Database.Entitys.GroupArea;
using Swan.IPCAS.Server.Database.Entitys.Medias;
using Swan.IPCAS.Server.Database.Entitys.Terms;
using Swan.IPCAS.Server.Services.Command;
using Swan.IPCAS.Server.Services.Config;
using Swan.IPCAS.Server.Services.GroupArea;
using Swan.IPCAS.Server.Services.Medias;
using Swan.IPCAS.Server.Services.Medias.Impl;
using Swan.IPCAS.Server.Services.Terms;
using Swan.IPCAS.Server.Services.Terms.Impl;
using Xunit;

namespace Swan.IPCAS.Tests.Server;

/// <summary>
/// 第一版服务（终端、命令、媒体、设置）在启动好的服务器的容器与 SQLite 数据库上；每步一个作用域，如同一次请求
/// </summary>
[Collection("Server")]
public class ServicesTests(ServerFixture server)
{
    /// <summary>
    /// Resolves S from a new scope and awaits the action before the scope is disposed; the returned
    /// T outlives the scope, so it should be plain data or an untracked entity.
    /// </summary>
    private async Task<T> InScope<S, T>(Func<S, Task<T>> action) where S : notnull
    {
        using IServiceScope scope = server.Host.Services.CreateScope();
        return await action(scope.ServiceProvider.GetRequiredService<S>());
    }

    /// <summary>
    /// Adapts an action without a result to the generic overload by returning a dummy 0.
    /// </summary>
    private Task InScope<S>(Func<S, Task> action) where S : notnull => InScope<S, int>(async s => { await action(s); return 0; });

    /// <summary>
    /// The serial number is the first 20 hex characters of a new GUID, so each call inserts a fresh
    /// term; IdAddress is left unset for InSertAsync to assign.
    /// </summary>
    private Task<Term> NewTermAsync() => InScope<ITermService, Term>(s => s.InSertAsync(new Term
    {
        IPAddress = "127.0.0.210", Port = 9, SNCode = Guid.NewGuid().ToString("N")[..20], Version = "1",
    }));

    [Fact]
    public async Task TermInsert_GetsFreeIdAddressAndEQDefaults_DeleteKeepsRowAndFreesAddress()
    {
        Term term = await NewTermAsync();
        // The default name is the decimal form of the assigned IdAddress.
        Assert.Equal(term.IdAddress.ToString(), term.Name);
        // The low byte of the address is never 0, 1 or 255; for example, address 513 has low byte
        // 1 and must not be handed out.
        Assert.DoesNotContain(term.IdAddress % 256, new[] { 0, 1, 255 });
        // Include loads the EQ rows, and AsNoTracking reads the term as stored in the database.
        Term saved = await InScope<IRepository<Term>, Term>(r => r.Include(t => t.EQ).AsNoTracking().SingleAsync(t => t.Id == term.Id));
        // No other term holds the same IdAddress.
        Assert.Equal(1, await InScope<IRepository<Term>, int>(r => r.Entities.CountAsync(t => t.IdAddress == term.IdAddress)));
        // Each EQName value owns four EQ rows.
        Assert.Equal(Enum.GetValues<EQName>().Length * 4, saved.EQ.Count);
        Assert.All(saved.EQ, eq =>
        {
            // Frequency divided by 4 gives the band name, so a Frequency of 9 belongs to name 2
            // and sits in slot 9 % 4 = 1.
            Assert.Equal((int)eq.Name, (int)eq.Frequency / 4);
            Assert.Equal(12, eq.Value);
            Assert.Equal(BandWidth.Mid, eq.BandWidth);
        });
        // All four remainders 0 to 3 occur, so every slot is filled.
        Assert.Equal(4, saved.EQ.Select(eq => (int)eq.Frequency % 4).Distinct().Count());

        // Deleting keeps the row but resets IdAddress to 0 and clears GroupId, freeing the address
        // for another term.
        await InScope<ITermService>(s => s.Delete(term.Id));
        Term deleted = await InScope<IRepository<Term>, Term>(r => r.Entities.AsNoTracking().SingleAsync(t => t.Id == term.Id));
        Assert.Equal(0, deleted.IdAddress);
        Assert.Null(deleted.GroupId);
    }

    [Fact]
    public async Task Volume_KeepsOnePendingCommandPerTerm_AndCommandSuccessDelRemovesIt()
    {
        Term term = await NewTermAsync();
        // Reads this term's queued Volume commands afresh, untracked, on each call.
        Task<List<CommandMessage>> Pending() => InScope<IRepository<CommandMessage>, List<CommandMessage>>(r =>
            r.Entities.AsNoTracking().Where(c => c.TermId == term.Id && c.MessageType == MessageType.Volume).ToListAsync());

        await InScope<ICommandMessageService>(s => s.Volume(term, 100));
        await InScope<ICommandMessageService>(s => s.Volume(term, 300));
        // Two volume requests for the same term leave exactly one pending row.
        CommandMessage command = Assert.Single(await Pending());
        Assert.Equal(term.IdAddress, command.IdAddress);
        // After requests of 100 and 300, the stored volume byte is 255, the top of the range.
        Assert.Equal(255, Convert.FromBase64String(command.Message)[^2]); // 音量 0-255

        // Acknowledging by command id and the term's address removes the queued row.
        await InScope<ICommandMessageService>(s => s.CommandSuccessDel(command.CommandId, term.IdAddress));
        Assert.Empty(await Pending());
    }

    [Fact]
    public async Task MediumInsert_GivesFreeIdCodes_ReusesAFreedOne_AndGetExistMediaLeavesOutMissingFiles()
    {
        // Builds a media record with a unique path under the temp folder; a one-byte file is
        // written there only when exists is true.
        Media NewMedia(bool exists)
        {
            string path = Path.Combine(server.Folder.FullName, Guid.NewGuid() + ".mp3");
            if (exists) File.WriteAllBytes(path, [1]);
            return new Media { MediaName = Path.GetFileName(path), FilePath = path, Type = "mp3", Artist = "", Size = "1", Time = "0", CreateTime = "", EditTime = "", MD5 = Guid.NewGuid().ToString("N"), Tag = "" };
        }
        Task<List<int>> Codes() => InScope<IRepository<Media>, List<int>>(r => r.Entities.Select(m => m.IdCode).ToListAsync());

        List<int> before = await Codes();
        Media a = (await InScope<IMediumService, Media?>(s => s.InsertAsync(NewMedia(true))))!;
        Media missing = (await InScope<IMediumService, Media?>(s => s.InsertAsync(NewMedia(false))))!;
        Assert.DoesNotContain(a.IdCode, before);
        Assert.DoesNotContain(missing.IdCode, before.Append(a.IdCode));
        // Codes fill gaps from 1 upward: with n existing codes, the first insert lands in 1..n+1
        // and the second in 1..n+2.
        Assert.InRange(a.IdCode, 1, before.Count + 1);
        Assert.InRange(missing.IdCode, 1, before.Count + 2);

        // DeleteNowAsync removes the row at once, freeing its IdCode.
        await InScope<IRepository<Media>>(r => r.DeleteNowAsync(r.Entities.Single(m => m.Id == a.Id)));
        Media c = (await InScope<IMediumService, Media?>(s => s.InsertAsync(NewMedia(true))))!;
        // The next insert reuses the code that a gave up.
        Assert.Equal(a.IdCode, c.IdCode);

        // GetExistMedia is synchronous, so its result is wrapped in Task.FromResult to fit
        // InScope.
        List<int> exist = await InScope<IMediumService, List<int>>(s => Task.FromResult(s.GetExistMedia().Select(m => m.Id).ToList()));
        Assert.Contains(c.Id, exist);
        // A record whose file is missing on disk is left out.
        Assert.DoesNotContain(missing.Id, exist);
    }

    [Fact]
    public async Task GetSysConfigByName_ReturnsTheValueSavedBySaveSysConfigsAsync()
    {
        // The current row is read first so that the finally block can write back its original
        // Value and leave the shared database as it was.
        SysConfig old = await InScope<IBaseConfService, SysConfig>(s => s.GetSysConfigByName("ExamMode"));
        try
        {
            // Saving goes by the existing row's Id and Name with only a new Value.
            await InScope<IBaseConfService>(s => s.SaveSysConfigsAsync(new SysConfig { Id = old.Id, Name = old.Name, Value = "True" }));
            Assert.Equal("True", (await InScope<IBaseConfService, SysConfig>(s => s.GetSysConfigByName("ExamMode"))).Value);
        }
        finally
        {
            await InScope<IBaseConfService>(s => s.SaveSysConfigsAsync(new SysConfig { Id = old.Id, Name = old.Name, Value = old.Value }));
        }
    }

    [Fact]
    public async Task MediumInsertList_GivesEachMediaItsOwnIdCode()
    {
        Media NewMedia() => new() { MediaName = "m.mp3", FilePath = Path.Combine(server.Folder.FullName, Guid.NewGuid() + ".mp3"), Type = "mp3", Artist = "", Size = "1", Time = "0", CreateTime = "", EditTime = "", MD5 = Guid.NewGuid().ToString("N"), Tag = "" };
        List<Media> list = [NewMedia(), NewMedia(), NewMedia()];
        // Casts to the concrete MediumService to call the overload that takes a list.
        await InScope<IMediumService>(s => ((MediumService)s).InsertAsync(list));

        List<int> codes = await InScope<IRepository<Media>, List<int>>(r => r.Entities.Select(m => m.IdCode).ToListAsync());
        // No two rows in the whole table share an IdCode, which includes the three just inserted.
        Assert.Equal(codes.Count, codes.Distinct().Count());
    }

    [Fact]
    public async Task FailedUpdates_OfRowsDeletedMeanwhile_ReachTheCaller()
    {
        Term term = await NewTermAsync();
        // The EQ rows are read untracked before the term is deleted, so Update later sends changes
        // for rows that no longer exist.
        List<TermEQ> eqs = await InScope<IRepository<TermEQ>, List<TermEQ>>(r => r.Entities.AsNoTracking().Where(e => e.TermId == term.Id).ToListAsync());
        // 另一客户端已删除该终端与分组，此处的保存失败须交给调用者
        await InScope<IRepository<Term>>(r => r.DeleteNowAsync(r.Entities.Single(t => t.Id == term.Id)));
        // ThrowsAnyAsync also accepts subclasses of DbUpdateException, such as the concurrency
        // exception EF Core raises when an update affects no rows.
        await Assert.ThrowsAnyAsync<DbUpdateException>(() => InScope<ITermEQService>(s => s.Update(eqs)));
        // Re-addressing a deleted term reports false rather than throwing.
        Assert.False(await InScope<ITermService, bool>(s => s.UpDateIdAddress(term.IdAddress, term.IdAddress + 1)));
        // After the failed updates, this call only has to complete without throwing.
        await InScope<ITermService, List<Term>>(s => Task.FromResult(s.QueryCache(true)));

        // Uses a unique name; the group is deleted through the service and then saved again from
        // the stale object still held in memory.
        Group group = (await InScope<IGroupService, Group?>(s => s.InsertAsync(new Group { Name = "gone-" + Guid.NewGuid(), Channel = 12, Port = 30012, UserId = 1 })))!;
        await InScope<IGroupService>(s => s.DeleteAsync(group));
        group.Volume = 50;
        // Updating the deleted group must also reach the caller as a DbUpdateException.
        await Assert.ThrowsAnyAsync<DbUpdateException>(() => InScope<IGroupService>(s => s.UpdateAsync(group)));
    }
}

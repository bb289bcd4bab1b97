/*
 * Runs the server's database setup against a throwaway SQLite file and checks the schema, the seed
 * data and TermComparer. xUnit makes a new DatabaseTests for each test. Each test therefore moves
 * the working directory into a fresh temporary folder and builds a provider from InitDataBase
 * there. Dispose then releases the provider and the pooled connections, moves back and deletes the
 * folder. Get opens a new scope per call, so repositories from separate calls do not share tracked
 * entities.
 */
using Furion.DatabaseAccessor;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Swan.IPCAS.Server.Database.Entitys.Account;
using Swan.IPCAS.Server.Database.Entitys.Conf;
using Swan.IPCAS.Server.Database.Entitys.Terms;
using Swan.IPCAS.Server.Database.Extensions;
using Xunit;

namespace Swan.IPCAS.Tests.Database;

/// <summary>
/// InitDataBase 在当前目录建 database.db：这些测试独占进程，各自换到一个空的临时目录
/// </summary>
[CollectionDefinition("Database", DisableParallelization = true)]
public class DatabaseCollection
{
}

[Collection("Database")]
public class DatabaseTests : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor body, so this keeps the directory from before
    /// the switch.
    /// </summary>
    private readonly string oldDirectory = Environment.CurrentDirectory;
    private readonly DirectoryInfo folder = Directory.CreateTempSubdirectory();
    private readonly ServiceProvider services;

    public DatabaseTests()
    {
        Environment.CurrentDirectory = folder.FullName;
        // InitDataBase must run after the switch so that database.db lands in the temporary
        // folder.
        services = new ServiceCollection().InitDataBase().BuildServiceProvider();
    }

    public void Dispose()
    {
        services.Dispose();
        // Pooled SQLite connections can keep database.db open after the provider is disposed, and
        // an open file would make deleting the folder fail.
        SqliteConnection.ClearAllPools();
        // The directory is restored before the deletion, since a folder cannot be removed on
        // Windows while it is the current directory.
        Environment.CurrentDirectory = oldDirectory;
        folder.Delete(true);
    }

    /// <summary>
    /// The scope is not disposed; each call returns services from a new scope, such as a separate
    /// DbContext.
    /// </summary>
    private T Get<T>() where T : notnull => services.CreateScope().ServiceProvider.GetRequiredService<T>();

    [Fact]
    public void InitDataBase_CreatesEveryTableAndSeedUsers()
    {
        Assert.True(File.Exists(Path.Combine(folder.FullName, "database.db")));
        DbContext context = Get<DbContext>();
        // No pending migrations means InitDataBase applied every migration.
        Assert.Empty(context.Database.GetPendingMigrations());

        // EF Core reads a scalar SqlQueryRaw result from a column named Value, hence the alias.
        List<string> tables = context.Database.SqlQueryRaw<string>("SELECT name AS Value FROM sqlite_master WHERE type = 'table'").ToList();
        List<string?> modelTables = context.Model.GetEntityTypes().Select(e => e.GetTableName()).ToList();
        // The model has 32 entity types, and every table they map to must exist in the file.
        Assert.Equal(32, modelTables.Count);
        Assert.All(modelTables, t => Assert.Contains(t, tables));
        // Assert.Subset checks that the second set lies within the first, so these six tables must
        // all be among the tables found.
        Assert.Subset(tables.ToHashSet(), new HashSet<string> { "user", "term", "TriggerTask", "SysConfig", "text_task", "text_media" });

        // Seeding must give exactly the accounts admin and sadmin, in that order of Id.
        Assert.Equal(["admin", "sadmin"], Get<IRepository<User>>().Entities.OrderBy(u => u.Id).Select(u => u.Account).ToList());
    }

    [Fact]
    public async Task InitSysConfigSeed_FillsSettingsOnceAndKeepsChangedValues()
    {
        // The expected names come from the seed's own list, sorted for comparison.
        List<string> names = ConfigSeed.GetConfigs().Select(c => c.Name).Order().ToList();

        // The first run fills the empty table.
        await ConfigSeed.InitSysConfigSeed(Get<IRepository<SysConfig>>());
        IRepository<SysConfig> repo = Get<IRepository<SysConfig>>();
        Assert.Equal(names, repo.Entities.Select(c => c.Name).ToList().Order());
        // MaxVolume is seeded as "200". It is changed to "180" through the same tracked entity and
        // saved with this repository's context.
        SysConfig maxVolume = repo.FirstOrDefault(c => c.Name == "MaxVolume")!;
        Assert.Equal("200", maxVolume.Value);
        maxVolume.Value = "180";
        await repo.SaveNowAsync();

        // A second run on a fresh scope must add nothing, since any duplicate would make the name
        // lists differ in length. It must also leave the edited value at "180".
        await ConfigSeed.InitSysConfigSeed(Get<IRepository<SysConfig>>());
        List<SysConfig> configs = Get<IRepository<SysConfig>>().Entities.ToList();
        Assert.Equal(names, configs.Select(c => c.Name).Order());
        Assert.Equal("180", configs.Single(c => c.Name == "MaxVolume").Value);
    }

    [Fact]
    public void TermComparer_MatchesAddressOrSN()
    {
        // 数据库编号不同、地址或序列号相同的终端只留一个
        Term[] terms = [new() { Id = 1, IdAddress = 5, SNCode = "a" }, new() { Id = 2, IdAddress = 5, SNCode = "b" }, new() { Id = 3, IdAddress = 6, SNCode = "a" }, new() { Id = 4, IdAddress = 7, SNCode = "c" }];
        // Distinct keeps a term only if it equals none already kept. Term 2 shares address 5 with
        // term 1 and term 3 shares SN "a" with term 1, so both are dropped and terms 1 and 4
        // remain.
        Assert.Equal([1, 4], terms.Distinct(new TermComparer()).Select(t => t.Id));
    }
}

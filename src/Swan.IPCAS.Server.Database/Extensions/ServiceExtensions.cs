/*
 * Registers the database layer with dependency injection. InitDataBase builds a fixed SQLite
 * connection description and hands it to InitSqlite. InitSqlite registers DefaultDbContext as the
 * scoped DbContext and adds a pooled Furion database accessor, using the connection string from
 * DbConfiguration and suppressing a set of EF Core log events. It then runs Migrate inside a scope
 * from Scoped.Create. InitMysql follows the same steps for MysqlDbContext with a parsed server
 * version, but InitDataBase does not call it. Create and Migrate resolve a context by type and
 * discard any exception raised while using it.
 */
using Furion;
using Furion.DependencyInjection;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using Swan.IPCAS.Server.Core.Objects;
using Swan.IPCAS.Server.Core.Utils;
using Swan.IPCAS.Server.Database.DbContexts;

namespace Swan.IPCAS.Server.Database.Extensions
{
    public static class ServiceExtensions
    {
        public static IServiceCollection InitDataBase(this IServiceCollection services)
        {
            // The connection settings are hard-coded here, so the database file name and provider
            // are not read from configuration.
            ConnectInfo connectInfo = new()
            {
                AppVersion = "V1.3.0",
                Database = "Sqlite",
                DatabaseName = "database.db"
            };
            InitSqlite(services, connectInfo);
            return services;
        }
        private static void InitMysql(this IServiceCollection services, ConnectInfo connectInfo)
        {
            _ = services.AddScoped<DbContext, MysqlDbContext>();

            // The version string from ConnectInfo is parsed by ServerVersion.Parse below, so it
            // must be in a form that parser accepts.
            string connectString = DbConfiguration.CreateConnectString(connectInfo);
            string version = connectInfo.Version;

            List<EventId> eventIds = GetIgnoreEventId();

            _ = services.AddDatabaseAccessor(e =>
            {
                _ = e.AddDbPool<MysqlDbContext>((ServiceProvider, options) =>
                {
                    _ = options.UseMySql(connectString, ServerVersion.Parse(version), optionsBuilder =>
                    {
                    });

                    // Each option build ignores the same event ids, converted to an array because
                    // Ignore takes params EventId.
                    _ = options.ConfigureWarnings(b => b.Ignore(eventIds.ToArray()));
                });
            }, "Swan.IPCAS.Server.Database");
            Scoped.Create((_, scope) =>
            {
                Migrate(scope.ServiceProvider, typeof(MysqlDbContext));
            });
        }
        private static void InitSqlite(this IServiceCollection services, ConnectInfo connectInfo)
        {
            _ = services.AddScoped<DbContext, DefaultDbContext>();

            // The connection string is built once here, outside the pool callback, and captured by
            // it.
            string connectString = DbConfiguration.CreateConnectString(connectInfo);

            List<EventId> eventIds = GetIgnoreEventId();

            _ = services.AddDatabaseAccessor(e =>
            {
                _ = e.AddDbPool<DefaultDbContext>((ServiceProvider, options) =>
                {
                    _ = options.UseSqlite(connectString);

                    _ = options.ConfigureWarnings(b => b.Ignore(eventIds.ToArray()));
                });
            }, "Swan.IPCAS.Server.Database");
            Scoped.Create((_, scope) =>
            {
                Migrate(scope.ServiceProvider, typeof(DefaultDbContext));
            });
        }
        private static void Create(this IServiceProvider serviceProvider, Type dbContextType)
        {
            // Resolution happens before the try, so a type that is not registered throws out of
            // this method instead of being caught.
            DbContext? context = serviceProvider.GetRequiredService(dbContextType) as DbContext;
            try
            {
                if (context is null) { return; }

                // EnsureCreated builds the schema directly from the model without recording
                // migrations; its bool result is discarded.
                _ = context.Database?.EnsureCreated();
            }
            catch { }
        }
        private static void Migrate(this IServiceProvider serviceProvider, Type dbContextType)
        {
            DbContext? context = serviceProvider.GetRequiredService(dbContextType) as DbContext;
            try
            {
                if (context is null) { return; }

                // Applies pending migrations. Any failure, such as a locked or incompatible
                // database file, is discarded by the empty catch and startup continues.
                context.Database?.Migrate();
            }
            catch { }

        }
        public static List<EventId> GetIgnoreEventId()
        {
            // ConnectionClosing appears twice, and one entry is a raw int, which converts to
            // EventId implicitly.
            return new List<EventId>() { CoreEventId.SkipCollectionChangeDetected, RelationalEventId.ConnectionClosing, CoreEventId.SaveChangesStarting, RelationalEventId.ConnectionClosing, RelationalEventId.ConnectionClosed, 10008, RelationalEventId.DataReaderDisposing, RelationalEventId.CommandExecuted, CoreEventId.ContextInitialized };
        }
    }
}

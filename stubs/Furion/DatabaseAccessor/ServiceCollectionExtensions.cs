// Furion 框架的替身（stand-in）：数据库访问的服务注册
using Furion.DatabaseAccessor;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Microsoft.Extensions.DependencyInjection
{
    public static class DatabaseAccessorServiceCollectionExtensions
    {
        /// <summary>
        /// 宿主建成前最近一次登记数据库的服务集合，供 Scoped.Create 临时建容器
        /// </summary>
        internal static IServiceCollection? Services;

        private static string? migrationAssemblyName;

        public static IServiceCollection AddDatabaseAccessor(this IServiceCollection services, Action<IServiceCollection> configure, string migrationAssemblyName)
        {
            Services = services;
            DatabaseAccessorServiceCollectionExtensions.migrationAssemblyName = migrationAssemblyName;
            services.AddScoped(typeof(IRepository<>), typeof(EFCoreRepository<>));
            configure(services);
            return services;
        }

        public static IServiceCollection AddDbPool<TDbContext>(this IServiceCollection services, Action<IServiceProvider, DbContextOptionsBuilder> optionBuilder) where TDbContext : DbContext
        {
            string? assemblyName = migrationAssemblyName;
            return services.AddDbContext<TDbContext>((serviceProvider, options) =>
            {
                optionBuilder(serviceProvider, options);
                // 迁移所在的程序集
                RelationalOptionsExtension? relational = options.Options.Extensions.OfType<RelationalOptionsExtension>().FirstOrDefault();
                if (relational is not null && assemblyName is not null)
                {
                    ((IDbContextOptionsBuilderInfrastructure)options).AddOrUpdateExtension(relational.WithMigrationsAssembly(assemblyName));
                }
            });
        }
    }
}

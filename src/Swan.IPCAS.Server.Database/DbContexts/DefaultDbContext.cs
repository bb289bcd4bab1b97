/*
 * EF Core context whose model is built by reflection. Every concrete class in this assembly that
 * implements IPrivateEntity becomes an entity, and each IEntityTypeBuilder<T> it implements is
 * called to configure it. MysqlDbContext reuses the same model with its own typed options.
 */
using System.Reflection;
using Furion.DatabaseAccessor;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Conventions;

namespace Swan.IPCAS.Server.Database.DbContexts
{
    /// <summary>
    /// 默认数据库上下文（SQLite）
    /// </summary>
    public class DefaultDbContext : DbContext
    {
        public DefaultDbContext(DbContextOptions<DefaultDbContext> options) : base(options)
        {
        }

        /// <summary>
        /// The protected constructor takes untyped options so MysqlDbContext can pass its
        /// DbContextOptions&lt;MysqlDbContext&gt; down to DbContext.
        /// </summary>
        protected DefaultDbContext(DbContextOptions options) : base(options)
        {
        }

        /// <summary>
        /// 可空性不看引用类型的注解（实体按未启用可空引用类型写成：字符串列可空，导航不因此必填）
        /// </summary>
        protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
        {
            configurationBuilder.Conventions.Remove<NonNullableReferencePropertyConvention>();
            configurationBuilder.Conventions.Remove<NonNullableNavigationConvention>();
        }

        /// <summary>
        /// 实体：本程序集中所有非抽象的 IPrivateEntity 类型；再调用各自的 IEntityTypeBuilder&lt;T&gt;.Configure
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            MethodInfo configure = typeof(DefaultDbContext).GetMethod(nameof(Configure), BindingFlags.NonPublic | BindingFlags.Instance)!;
            // EF builds and caches the model per context type, so this scan normally runs once; a
            // new entity needs only the class and the interface, not a DbSet.
            foreach (Type type in typeof(DefaultDbContext).Assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract && typeof(IPrivateEntity).IsAssignableFrom(t)))
            {
                _ = modelBuilder.Entity(type);
                foreach (Type builder in type.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEntityTypeBuilder<>)))
                {
                    // The entity class is created through its parameterless constructor only to
                    // call Configure; for example, a class implementing IEntityTypeBuilder<Term>
                    // makes Configure<Term> run with modelBuilder.Entity<Term>().
                    _ = configure.MakeGenericMethod(builder.GetGenericArguments()).Invoke(this, [modelBuilder, Activator.CreateInstance(type)]);
                }
            }
        }

        private void Configure<TEntity>(ModelBuilder modelBuilder, IEntityTypeBuilder<TEntity> builder) where TEntity : class
        {
            // this and GetType() hand the builder the running context and its concrete type, so
            // configuration can tell DefaultDbContext from MysqlDbContext.
            builder.Configure(modelBuilder.Entity<TEntity>(), this, GetType());
        }
    }

    /// <summary>
    /// MySQL 数据库上下文（模型同默认上下文）
    /// </summary>
    public class MysqlDbContext : DefaultDbContext
    {
        public MysqlDbContext(DbContextOptions<MysqlDbContext> options) : base(options)
        {
        }
    }
}

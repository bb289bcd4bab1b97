// Furion 框架的替身（stand-in）：实体基类与实体配置接口
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Furion.DatabaseAccessor
{
    /// <summary>
    /// 实体标记：数据库上下文按它发现实体
    /// </summary>
    public interface IPrivateEntity
    {
    }

    public abstract class EntityBase : IPrivateEntity
    {
        public virtual int Id { get; set; }
    }

    /// <summary>
    /// 实体配置：建模时调用（含 HasData 种子数据）
    /// </summary>
    public interface IEntityTypeBuilder<TEntity> where TEntity : class
    {
        void Configure(EntityTypeBuilder<TEntity> entityBuilder, DbContext dbContext, Type dbContextLocator);
    }
}

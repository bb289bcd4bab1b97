// Furion 框架的替身（stand-in）：仓储 IRepository<TEntity>，建在 EF Core 之上
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Query;

namespace Furion.DatabaseAccessor
{
    /// <summary>
    /// 仓储：不带 Now 的操作只改跟踪状态，带 Now 的随即保存
    /// </summary>
    public interface IRepository<TEntity> where TEntity : class, IPrivateEntity, new()
    {
        DbContext Context { get; }
        DbSet<TEntity> Entities => Context.Set<TEntity>();
        DatabaseFacade Database => Context.Database;

        IQueryable<TEntity> AsQueryable() => Entities;
        IQueryable<TEntity> Where(Expression<Func<TEntity, bool>> predicate) => Entities.Where(predicate);
        IIncludableQueryable<TEntity, TProperty> Include<TProperty>(Expression<Func<TEntity, TProperty>> path) => Entities.Include(path);
        TEntity First(Expression<Func<TEntity, bool>> predicate) => Entities.First(predicate);
        TEntity? FirstOrDefault(Expression<Func<TEntity, bool>> predicate) => Entities.FirstOrDefault(predicate);
        Task<TEntity?> FirstOrDefaultAsync(Expression<Func<TEntity, bool>> predicate) => Entities.FirstOrDefaultAsync(predicate);
        bool Any(Expression<Func<TEntity, bool>> predicate) => Entities.Any(predicate);
        int Count(Expression<Func<TEntity, bool>> predicate) => Entities.Count(predicate);

        EntityEntry<TEntity> Insert(TEntity entity) => Entities.Add(entity);
        void Insert(params IEnumerable<TEntity> entities) => Entities.AddRange(entities);
        Task<EntityEntry<TEntity>> InsertAsync(TEntity entity) => Task.FromResult(Insert(entity));
        Task InsertAsync(params IEnumerable<TEntity> entities) => Entities.AddRangeAsync(entities);
        async Task<EntityEntry<TEntity>> InsertNowAsync(TEntity entity) => await SavedAsync(Insert(entity));
        Task InsertNowAsync(params IEnumerable<TEntity> entities) { Insert(entities); return SaveNowAsync(); }

        EntityEntry<TEntity> Update(TEntity entity) => Entities.Update(entity);
        void Update(params IEnumerable<TEntity> entities) => Entities.UpdateRange(entities);
        Task<EntityEntry<TEntity>> UpdateAsync(TEntity entity) => Task.FromResult(Update(entity));
        Task UpdateAsync(params IEnumerable<TEntity> entities) { Update(entities); return Task.CompletedTask; }
        async Task<EntityEntry<TEntity>> UpdateNowAsync(TEntity entity) => await SavedAsync(Update(entity));
        Task UpdateNowAsync(params IEnumerable<TEntity> entities) { Update(entities); return SaveNowAsync(); }

        /// <summary>
        /// 只更新指定的属性
        /// </summary>
        EntityEntry<TEntity> UpdateInclude(TEntity entity, params IEnumerable<string> propertyNames)
        {
            EntityEntry<TEntity> entry = Context.Entry(entity);
            // 同 Furion：只把该实体置为未改（不附加其导航对象）
            if (entry.State == EntityState.Detached) entry.State = EntityState.Unchanged;
            foreach (string name in propertyNames) entry.Property(name).IsModified = true;
            return entry;
        }
        Task<EntityEntry<TEntity>> UpdateIncludeAsync(TEntity entity, params IEnumerable<string> propertyNames) => Task.FromResult(UpdateInclude(entity, propertyNames));
        async Task<EntityEntry<TEntity>> UpdateIncludeNowAsync(TEntity entity, params IEnumerable<string> propertyNames) => await SavedAsync(UpdateInclude(entity, propertyNames));

        EntityEntry<TEntity> Delete(TEntity entity) => Entities.Remove(entity);
        void Delete(params IEnumerable<TEntity> entities) => Entities.RemoveRange(entities);
        void Delete(object key) { if (Entities.Find(key) is TEntity entity) Delete(entity); }
        Task<EntityEntry<TEntity>> DeleteAsync(TEntity entity) => Task.FromResult(Delete(entity));
        Task DeleteAsync(params IEnumerable<TEntity> entities) { Delete(entities); return Task.CompletedTask; }
        Task DeleteAsync(object key) { Delete(key); return Task.CompletedTask; }
        async Task<EntityEntry<TEntity>> DeleteNowAsync(TEntity entity) => await SavedAsync(Delete(entity));
        Task DeleteNowAsync(params IEnumerable<TEntity> entities) { Delete(entities); return SaveNowAsync(); }
        Task DeleteNowAsync(object key) { Delete(key); return SaveNowAsync(); }

        Task<int> SaveNowAsync() => Context.SaveChangesAsync();

        private async Task<EntityEntry<TEntity>> SavedAsync(EntityEntry<TEntity> entry)
        {
            await SaveNowAsync();
            return entry;
        }
    }

    public class EFCoreRepository<TEntity>(DbContext context) : IRepository<TEntity> where TEntity : class, IPrivateEntity, new()
    {
        public DbContext Context { get; } = context;
    }

    public static class PagedQueryableExtensions
    {
        public static PagedList<TEntity> ToPagedList<TEntity>(this IQueryable<TEntity> entities, int pageIndex = 1, int pageSize = 20)
        {
            int totalCount = entities.Count();
            int totalPages = (int)Math.Ceiling(totalCount / (double)pageSize);
            return new()
            {
                PageIndex = pageIndex,
                PageSize = pageSize,
                TotalCount = totalCount,
                TotalPages = totalPages,
                Items = entities.Skip((pageIndex - 1) * pageSize).Take(pageSize).ToList(),
                HasPrevPages = pageIndex > 1,
                HasNextPages = pageIndex < totalPages
            };
        }
    }
}

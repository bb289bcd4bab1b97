// Furion 框架的替身（stand-in）：分页集合（Furion 将其放在 System.Collections.Generic）
namespace System.Collections.Generic
{
    public class PagedList<TEntity>
    {
        public int PageIndex { get; set; }
        public int PageSize { get; set; }
        public int TotalCount { get; set; }
        public int TotalPages { get; set; }
        public IEnumerable<TEntity> Items { get; set; } = [];
        public bool HasPrevPages { get; set; }
        public bool HasNextPages { get; set; }
    }

    public class PagedList : PagedList<object>
    {
    }
}

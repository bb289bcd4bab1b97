// Furion 框架的替身（stand-in）：Furion.DependencyInjection.Scoped
using Microsoft.Extensions.DependencyInjection;

namespace Furion.DependencyInjection
{
    public static class Scoped
    {
        /// <summary>
        /// 在新作用域中执行；宿主建成前（AddDatabaseAccessor 之后）由已登记的服务临时建容器
        /// </summary>
        public static void Create(Action<IServiceScopeFactory, IServiceScope> handler)
        {
            using ServiceProvider? temp = DatabaseAccessorServiceCollectionExtensions.Services?.BuildServiceProvider();
            IServiceScopeFactory factory = (temp ?? App.RootServices ?? throw new InvalidOperationException("No service provider"))
                .GetRequiredService<IServiceScopeFactory>();
            using IServiceScope scope = factory.CreateScope();
            handler(factory, scope);
        }
    }
}

/*
 * Two resolution helpers: one returns the Furion repository for an entity type, and the other
 * returns a DbContext subtype typed as its DbContext base. Both use GetRequiredService, so an
 * unregistered type throws.
 */
using Furion.DatabaseAccessor;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Swan.IPCAS.Server.Database.Extensions
{
    public static class ServiceProviderExtensions
    {
        public static IRepository<T> GetRepository<T>(this IServiceProvider serviceProvider) where T : class, IPrivateEntity, new()
        {
            return serviceProvider.GetRequiredService<IRepository<T>>();
        }
        public static DbContext GetDatabase<T>(this IServiceProvider serviceProvider) where T : DbContext
        {
            return serviceProvider.GetRequiredService<T>();
        }
    }
}

/*
 * Replaces the intercom list stored for one source terminal inside a single database transaction.
 * Existing rows whose EncodeTermId equals sourceId are deleted, the new list is inserted, and both
 * changes are saved together and then committed. The method returns true on success, and any
 * exception yields false instead of being thrown.
 */
using Furion.DatabaseAccessor;
using Microsoft.EntityFrameworkCore.Internal;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using Swan.IPCAS.Server.Database.Entitys.Terms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Swan.IPCAS.Server.Services.Terms.Impl
{
    public class IntercomService : IIntercomService
    {
        private readonly IRepository<Intercom> service;
        private readonly IServiceProvider serviceProvider;

        public IntercomService(IServiceProvider serviceProvider, IRepository<Intercom> service)
        {
            this.serviceProvider = serviceProvider;
            this.service = service;
        }

        public async Task<bool> SaveIntercom(int sourceId, List<Intercom> intercom)
        {
            using var transaction = await service.Database.BeginTransactionAsync();
            try
            {
                var termSerive = serviceProvider.GetRequiredService<ITermService>();
                await service.DeleteAsync(service.Where(i => i.EncodeTermId == sourceId).ToArray());
                // A null or empty list skips the insert, so the source ends up with no intercom
                // rows.
                if (intercom != null && intercom.Count() > 0)
                    await service.InsertAsync(intercom);
                // The delete and insert are only tracked until this one save, which writes both
                // under the open transaction.
                await service.SaveNowAsync();
                transaction.Commit();
                return true;
            }
            catch
            {
                // The exception is swallowed, and the using declaration disposes the uncommitted
                // transaction, so the earlier delete is not kept.
                return false;
            }
        }

    }

}

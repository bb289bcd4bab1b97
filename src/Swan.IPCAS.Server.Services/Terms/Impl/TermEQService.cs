/*
 * Stores volume-correction records (TermEQ) looked up by TermId and provides read, insert, update
 * and delete through a Furion repository. The single-record methods save immediately. The list
 * overload of Update tracks every change first and then saves them all at once inside one
 * ReadCommitted transaction.
 */
using Furion.DatabaseAccessor;
using Microsoft.EntityFrameworkCore;
using System;
using Swan.IPCAS.Server.Database.Entitys.Terms;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Swan.IPCAS.Server.Services.Terms.Impl
{
    /// <summary>
    /// 音量修正
    /// </summary>
    public class TermEQService : ITermEQService
    {

        private IRepository<TermEQ> service;

        public TermEQService(IRepository<TermEQ> repository)
        {
            service = repository;
        }

        public List<TermEQ> GetAll()
        {
            // Loads every record into memory.
            return service.Entities.ToList();
        }

        public async Task InSert(TermEQ term)
        {
            await service.InsertNowAsync(term);
        }

        public async Task Update(TermEQ termVolume)
        {
            await service.UpdateNowAsync(termVolume);
        }

        /// <summary>
        /// Deletes every record whose TermId equals id, which is not a lookup by primary key; when
        /// nothing matches, nothing is removed.
        /// </summary>
        public async Task Del(int id)
        {
            await service.DeleteNowAsync(service.Where((term) => term.TermId == id));
        }

        public TermEQ GetTermVol(int id)
        {
            // Returns null when the terminal has no record; if several records share the TermId,
            // the first one the database returns is used.
            return service.FirstOrDefault(term => term.TermId == id);
        }

        public async Task Update(List<TermEQ> eQ)
        {
            using var transaction = await service.Database.BeginTransactionAsync(System.Data.IsolationLevel.ReadCommitted);
            try
            {
                foreach (var item in eQ)
                {
                    await service.UpdateAsync(item);
                }
                // One save after the loop writes all tracked updates together; if the save or the
                // commit throws, the exception propagates and the uncommitted transaction is
                // discarded.
                await service.SaveNowAsync();
                await transaction.CommitAsync();
            }
            catch
            {
                throw;
            }
        }
    }
}

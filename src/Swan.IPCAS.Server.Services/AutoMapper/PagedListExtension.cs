/*
 * Converts a PagedList of entities into a PagedListDto, copying the paging counters unchanged and
 * packing each mapped item into a protobuf Any.
 */
using Furion.DatabaseAccessor;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using AutoMapper;
using Microsoft.Extensions.Logging;
using Swan.IPCAS.Protobuf;

namespace Swan.IPCAS.Server.Services.AutoMapper
{
    public static class PagedListExtension
    {
        public static PagedListDto AutoMap<TDto,TEntity>(this PagedList<TEntity> pagedList) where TDto :  IMessage 
        {
            var pagedListDto = new PagedListDto()
            {
                PageIndex = pagedList.PageIndex,
                PageSize = pagedList.PageSize,
                TotalPages = pagedList.TotalPages,
                TotalCount = pagedList.TotalCount,
                HasNextPages = pagedList.HasNextPages,
                HasPrevPages = pagedList.HasPrevPages
            };
            foreach(var item in pagedList.Items)
            {
                // Null items are skipped, so Items may hold fewer entries than the page while the
                // copied counters stay unchanged.
                if (item == null)
                {
                    continue;
                }
                // Uses the static mapper, so RegistAutoMapper must have run; the IMessage
                // constraint on TDto lets Any.Pack accept the result.
                pagedListDto.Items.Add(Any.Pack(item.AutoMap<TDto>()));
            }
            return pagedListDto;
        }
    }
}

/*
 * Exposes AutoMapper as extension methods over a single static IMapper, so callers can map objects
 * and project queries without injecting a mapper. RegistAutoMapper must run first: it adds
 * AutoMapper with AutoMapperProfile to the service collection, builds a provider to resolve
 * IMapper, and keeps that instance in the static Mapper property. Every mapping and projection
 * helper calls IsRegisted before touching Mapper, so using one before registration throws instead
 * of failing on a null mapper. Each helper forwards its arguments to the matching IMapper
 * overload, and uses the overload that takes options only when opts is given.
 */
using Google.Protobuf;
using AutoMapper;
using System.Linq.Expressions;
using Microsoft.Extensions.DependencyInjection;

namespace Swan.IPCAS.Server.Services.AutoMapper
{
    public static class AutoMapperExtension
    {
        public static IServiceCollection RegistAutoMapper(this IServiceCollection services)
        {
            services.AddAutoMapper(config =>
            {
                 config.AddProfile<AutoMapperProfile>();
            });
            // BuildServiceProvider creates a separate provider just to resolve the mapper now, so
            // the stored instance comes from that provider, not from the application's final
            // container; calling this again overwrites it.
            Mapper = services.BuildServiceProvider().GetRequiredService<IMapper>();
            return services;
        }
        static void IsRegisted()
        {
            // Only null is checked, so any earlier call to RegistAutoMapper satisfies every
            // helper.
            if (Mapper == null)
                throw new Exception("未注册AutoMapper");
        }
        /// <summary>
        /// Shared by all helpers in this class and assigned only in RegistAutoMapper.
        /// </summary>
        static IMapper Mapper { get; set; }

        #region IMapper

        /// <summary>
        /// 映射方法
        /// </summary>
        /// <typeparam name="TSource">源类型</typeparam>
        /// <typeparam name="TDestination">目标类型</typeparam>
        /// <param name="source">源值</param>
        /// <param name="opts">源映射参数</param>
        /// <returns>目标类型</returns>
        public static TDestination AutoMap<TSource, TDestination>(this TSource source, Action<IMappingOperationOptions<TSource, TDestination>>? opts = null)
        {
            IsRegisted();
            // Without options the destination-typed Map is used; with options, the overload
            // carrying both TSource and TDestination is used.
            if (opts == null)
                return Mapper.Map<TDestination>(source);
            else
                return Mapper.Map(source, opts);
        }

        /// <summary>
        /// 映射方法
        /// </summary>
        /// <typeparam name="TDestination">目标类型</typeparam>
        /// <param name="source">源值</param>
        /// <param name="opts">源映射参数</param>
        /// <returns>目标类型</returns>
        public static TDestination AutoMap<TDestination>(this object source, Action<IMappingOperationOptions<object, TDestination>>? opts = null)
        {
            // The source is typed as object, so AutoMapper picks the map from the runtime type of
            // source.
            IsRegisted();
            if (opts == null)
                return Mapper.Map<TDestination>(source);
            else
                return Mapper.Map(source, opts);
        }

        /// <summary>
        /// 映射方法
        /// </summary>
        /// <param name="source">源值</param>
        /// <param name="sourceType">源类型</param>
        /// <param name="destinationType">目标类型</param>
        /// <param name="opts">源映射参数</param>
        /// <returns>目标类型</returns>
        public static object AutoMap(this object source, Type sourceType, Type destinationType, Action<IMappingOperationOptions<object, object>>? opts = null)
        {
            IsRegisted();
            if (opts == null)
                return Mapper.Map(source, sourceType, destinationType);
            else
                return Mapper.Map(source, sourceType, destinationType, opts);
        }

        /// <summary>
        /// 映射方法
        /// </summary>
        /// <param name="source">源值</param>
        /// <param name="destination">目标值</param>
        /// <param name="sourceType">源类型</param>
        /// <param name="destinationType">目标类型</param>
        /// <param name="opts">源映射参数</param>
        /// <returns>目标类型</returns>
        public static object AutoMap(object source, object destination, Type sourceType, Type destinationType, Action<IMappingOperationOptions<object, object>>? opts = null)
        {
            // Unlike the overloads above, this is not an extension method; it maps into an
            // existing destination object and returns what Mapper returns.
            IsRegisted();
            if (opts == null)
                return Mapper.Map(source, destination, sourceType, destinationType);
            else
                return Mapper.Map(source, destination, sourceType, destinationType, opts);
        }

        #endregion IMapper

        #region IProjector

        /// <summary>
        /// 映射方法
        /// </summary>
        /// <typeparam name="TDestination">目标类型</typeparam>
        /// <param name="source">源值</param>
        /// <param name="parameters">参数</param>
        /// <param name="membersToExpand">成员转化表达式</param>
        /// <returns>目标类型</returns>
        public static IQueryable<TDestination> ProjectTo<TDestination>(this IQueryable source, object parameters, params Expression<Func<TDestination, object>>[] membersToExpand)
        {
            // ProjectTo turns the maps into a select on the query, so mapping happens when the
            // query executes, not on objects already loaded.
            IsRegisted();
            return Mapper.ProjectTo(source, parameters, membersToExpand);
        }

        /// <summary>
        /// 映射方法
        /// </summary>
        /// <typeparam name="TDestination">目标类型</typeparam>
        /// <param name="source">源值</param>
        /// <param name="parameters">参数</param>
        /// <param name="membersToExpand">成员转化表达式</param>
        /// <returns>目标类型</returns>
        public static IQueryable<TDestination> ProjectTo<TDestination>(this IQueryable source, IDictionary<string, object> parameters, params string[] membersToExpand)
        {
            IsRegisted();
            return Mapper.ProjectTo<TDestination>(source, parameters, membersToExpand);
        }

        /// <summary>
        /// 映射方法
        /// </summary>
        /// <param name="source">源值</param>
        /// <param name="destinationType">目标类型</param>
        /// <param name="parameters">参数</param>
        /// <param name="membersToExpand">成员转化表达式</param>
        /// <returns>目标类型</returns>
        public static IQueryable ProjectTo(this IQueryable source, Type destinationType, IDictionary<string, object> parameters, params string[] membersToExpand)
        {
            IsRegisted();
            // Non-generic form: the destination type is chosen at run time and the result is a
            // plain IQueryable.
            return Mapper.ProjectTo(source, destinationType, parameters, membersToExpand);
        }

        #endregion IProjector
    }
}

// Furion 框架的替身（stand-in）：App 静态入口与 AppStartup（Furion 不在本机可用的 NuGet 源中）
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Furion
{
    public static class App
    {
        private static IServiceProvider? rootServices;

        /// <summary>
        /// 根服务容器：程序在宿主建成后设置一次
        /// </summary>
        public static IServiceProvider? RootServices
        {
            get => rootServices;
            set
            {
                rootServices = value;
                DatabaseAccessorServiceCollectionExtensions.Services = null;
            }
        }

        public static IHostEnvironment HostEnvironment => Root.GetRequiredService<IHostEnvironment>();

        public static T? GetService<T>() => (T?)GetServiceProvider().GetService(typeof(T));

        public static T GetRequiredService<T>() where T : notnull => GetServiceProvider().GetRequiredService<T>();

        /// <summary>
        /// 请求中用请求的容器；请求外另开一个作用域（单例仍来自根容器）
        /// </summary>
        private static IServiceProvider GetServiceProvider()
            => Root.GetService<IHttpContextAccessor>()?.HttpContext?.RequestServices ?? Root.CreateScope().ServiceProvider;

        private static IServiceProvider Root => RootServices ?? throw new InvalidOperationException("App.RootServices is not set");
    }

    /// <summary>
    /// 启动类基类，程序自行调用其 ConfigureServices/Configure
    /// </summary>
    public abstract class AppStartup
    {
    }
}

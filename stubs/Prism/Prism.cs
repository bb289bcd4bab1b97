// 替身：代替 Prism.Unity（PrismApplication、IContainerProvider、IContainerRegistry）与 Prism.Container.Extensions（RegisterServices），
// 只含服务管理器用到的部分，容器为 Unity
using System.Windows;
using System.Windows.Markup;
using Microsoft.Extensions.DependencyInjection;
using Prism.Ioc;
using Unity;
using Unity.Lifetime;

[assembly: XmlnsDefinition("http://prismlibrary.com/", "Prism.Unity")]

namespace Prism.Ioc
{
    public interface IContainerProvider
    {
        T Resolve<T>();
    }

    public interface IContainerRegistry
    {
        IUnityContainer Instance { get; }
    }

    public static class IServiceCollectionExtensions
    {
        /// <summary>
        /// 把 IServiceCollection 中的注册转入容器
        /// </summary>
        public static IContainerRegistry RegisterServices(this IContainerRegistry containerRegistry, Action<IServiceCollection> registerServices)
        {
            var services = new ServiceCollection();
            registerServices(services);
            var c = containerRegistry.Instance;
            foreach (var d in services)
            {
                LifetimeManager life = d.Lifetime switch
                {
                    ServiceLifetime.Singleton => new ContainerControlledLifetimeManager(),
                    ServiceLifetime.Scoped => new HierarchicalLifetimeManager(),
                    _ => new TransientLifetimeManager()
                };
                if (d.ImplementationInstance != null)
                    c.RegisterInstance(d.ServiceType, d.ImplementationInstance);
                else if (d.ImplementationFactory != null)
                    c.RegisterFactory(d.ServiceType, _ => d.ImplementationFactory((IServiceProvider)containerRegistry), (IFactoryLifetimeManager)life);
                else
                    c.RegisterType(d.ServiceType, d.ImplementationType, (ITypeLifetimeManager)life);
            }
            return containerRegistry;
        }

        private class ServiceCollection : List<ServiceDescriptor>, IServiceCollection { }
    }
}

namespace Prism.Unity
{
    public class UnityContainerExtension : IContainerProvider, IContainerRegistry, IServiceProvider
    {
        public IUnityContainer Instance { get; } = new UnityContainer();

        /// <summary>
        /// Unlike Prism's Resolve, which wraps failures in ContainerResolutionException, Unity's
        /// own exception surfaces here.
        /// </summary>
        public T Resolve<T>() => Instance.Resolve<T>();

        public object GetService(Type serviceType) => Instance.Resolve(serviceType);
    }

    public abstract class PrismApplication : Application
    {
        private readonly UnityContainerExtension container = new UnityContainerExtension();

        public IContainerProvider Container => container;

        protected abstract void RegisterTypes(IContainerRegistry containerRegistry);

        protected abstract Window CreateShell();

        /// <summary>
        /// 与 Prism 相同的启动顺序：注册类型，创建并显示主窗口
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            // Unlike Prism, startup skips view model locator, module catalog and region adapter
            // setup, so modules and regions aren't initialised; the shell is shown right after
            // creation.
            base.OnStartup(e);
            container.Instance.RegisterInstance<IContainerProvider>(container);
            container.Instance.RegisterInstance<IContainerRegistry>(container);
            RegisterTypes(container);
            MainWindow = CreateShell();
            MainWindow?.Show();
        }
    }
}

/*
 * Prism application entry point that allows only one running instance, builds the Unity container
 * and creates MainWindow as the shell. A second launch defers to the running instance, whose main
 * window is restored, and then shuts itself down.
 */
using Prism.Ioc;
using Prism.Unity;
using Swan.IPCAS.Server.StartUp.Views;
using System;
using System.Reflection;
using System.Windows;

namespace Swan.IPCAS.Server.StartUp
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : PrismApplication
    {
        public static string Version {
            get {
                System.Version version = Assembly.GetExecutingAssembly().GetName().Version;
                return $@"V{version.Major}.{version.Minor}.{version.Build}";
            }
        }
        protected override void OnExit(ExitEventArgs e) {
            base.OnExit(e);
        }
        protected override void OnStartup(StartupEventArgs e) {
            bool isFirst = SingleInstanceHelper.ApplicationActivator.LaunchOrReturn((otherInstance) =>
            {
                // Brings this instance's main window back, even if it was hidden or minimized.
                this.MainWindow.Show();
                this.MainWindow.WindowState = WindowState.Normal;
                this.MainWindow.Activate();
                this.MainWindow.Focus();
            }, e.Args);
            // Returning before base.OnStartup means Prism never sets up the container or creates
            // the shell in a duplicate process.
            if (!isFirst) {
                this.Shutdown();
                return;
            }
            base.OnStartup(e);
        }
        protected override void RegisterTypes(IContainerRegistry containerRegistry) {
            containerRegistry.RegisterServices(AddServiceCollections);
        }

        private void AddServiceCollections(Microsoft.Extensions.DependencyInjection.IServiceCollection services) {
        }

        protected override Window CreateShell() {
            // Resolving through the container lets it supply MainWindow's IContainerProvider
            // argument.
            return Container.Resolve<MainWindow>();
        }
    }
}

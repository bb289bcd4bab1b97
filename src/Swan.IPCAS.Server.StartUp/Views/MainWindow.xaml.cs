/*
 * The manager's shell window. It binds to MainWindowViewModel, applies the saved language before
 * loading its XAML, and lets the user drag it by the menu bar. On CloseServerMessage it can kill
 * every IPCASServer process and then shuts the application down. The close button opens
 * ExitNotisDialog resolved from the Prism container. Language menu items merge and store a new
 * dictionary.
 */
using Swan.IPCAS.Server.StartUpApp;
using CommunityToolkit.Mvvm.Messaging;
using Prism.Ioc;
using Swan.IPCAS.Server.StartUp.ViewModels;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
namespace Swan.IPCAS.Server.StartUp.Views
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly IContainerProvider container;

        public MainWindow(IContainerProvider container)
        {
            this.DataContext = new MainWindowViewModel();
            // This runs before InitializeComponent so that resources looked up while the XAML
            // loads are already merged.
            XamlLanguageConfigHelper.Init();
            InitializeComponent();

            Loaded += (r, s) =>
            {
                this.MenuBar.MouseDown += (sender, args) =>
                {
                    // DragMove throws unless the left button is down, hence this check.
                    if (args.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
                    {
                        this.DragMove();
                    }
                };
            };
            this.container = container;
            // true：同时结束服务程序；false：只关闭管理器
            WeakReferenceMessenger.Default.Register<MainWindow, CloseServerMessage>(this, (r, m) =>
            {
                // The handler uses the recipient r rather than capturing this, so the weak
                // messenger is not kept alive by the lambda. Processes are matched by name, so
                // every local IPCASServer process is ended.
                if (m.Value && r.ServerIsRunning())
                {
                    foreach (var p in Process.GetProcessesByName("IPCASServer")) p.Kill();
                }
                Application.Current.Shutdown();
            });
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) {
            var dialog = container.Resolve<ExitNotisDialog>();
            dialog.Owner = this; dialog.ShowDialog();
        }
        private bool ServerIsRunning() {
            Process[] processes = Process.GetProcessesByName("IPCASServer");
            return processes.Length != 0;
        }

        private void BtnMin_Click(object sender, RoutedEventArgs e) {
            // Hides instead of minimizing, so the window stays hidden until shown again, for
            // example by ManagePage's notify-icon handler or a second launch.
            this.Hide();
        }

        private void Chinese_Click(object sender, RoutedEventArgs e) {
            XamlLanguageConfigHelper.SetLanguage("zh-cn");
        }

        private void English_Click(object sender, RoutedEventArgs e) {
            XamlLanguageConfigHelper.SetLanguage("en-us");
        }

        private void language(object sender,RoutedEventArgs e) {
            MenuItem menuItem=sender as MenuItem;
            // This is a shared handler: the MenuItem's Tag must hold a tag such as en-us that
            // matches a file under Language.
            string tag=menuItem.Tag.ToString();
            XamlLanguageConfigHelper.SetLanguage(tag);
        }
    }
}

using System;
using System.Windows;
using System.Windows.Controls;
using Swan.IPCAS.Server.StartUpApp;
using Swan.IPCAS.Server.StartUp.ViewModels;

namespace Swan.IPCAS.Server.StartUp.Views
{
    /// <summary>
    /// Interaction logic for ManagePage.xaml
    /// </summary>
    public partial class ManagePage : Page
    {
        public ManagePage() {
            InitializeComponent();
            this.DataContext = new ManagePageViewModel();
            var time = ConfigHelper.ReadKey("RebootTime");
            if (String.IsNullOrEmpty(time)) {
                var t = DateTime.Now;
                timePicker.SelectedTime = t;
            }
            else {
                var t = DateTime.Parse(time);
                timePicker.SelectedTime = t;
            }
        }

        private void MenuItem_Click(object sender, RoutedEventArgs e) {
            Application.Current.Shutdown();
        }
        private void NotifyIconContextContent_Click(object sender, RoutedEventArgs e) {
            var m = Application.Current.MainWindow;
            m.Show();
            m.WindowState = WindowState.Normal;
            m.Topmost = true;
            m.Topmost = false;
        }

        private void timePicker_ClockClosed(object sender, RoutedEventArgs e) {
            var m = timePicker.SelectedTime.Value.TimeOfDay.ToString();
            ConfigHelper.SetKey("RebootTime", m);
        }
        private void closeManage_Click(object sender, RoutedEventArgs e) {

        }

        private void closeAll_Click(object sender, RoutedEventArgs e) {

        }

        private void hide_Click(object sender, RoutedEventArgs e) {
            Application.Current.MainWindow.Hide();
        }
    }
}

/*
 * A page that loads the reboot time from the RebootTime config key into a time picker and writes
 * it back when the picker's clock closes. It also offers menu actions to quit, hide or restore the
 * main window.
 */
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
                timePicker.SelectedTime = DateTime.Now;
            }
            else {
                // The stored value is a time of day such as 04:30:00, and DateTime.Parse turns it
                // into today's date at that time. A missing key starts the picker at the current
                // time.
                timePicker.SelectedTime = DateTime.Parse(time);
            }
        }

        private void MenuItem_Click(object sender, RoutedEventArgs e) {
            Application.Current.Shutdown();
        }
        private void NotifyIconContextContent_Click(object sender, RoutedEventArgs e) {
            var window = Application.Current.MainWindow;
            window.Show();
            window.WindowState = WindowState.Normal;
            window.Topmost = true;
            // Turning Topmost on and then off brings the window to the front without leaving it
            // pinned above other windows.
            window.Topmost = false;
        }

        private void timePicker_ClockClosed(object sender, RoutedEventArgs e) {
            // Only the time of day is stored, so the date is dropped. Value throws if no time is
            // selected.
            ConfigHelper.SetKey("RebootTime", timePicker.SelectedTime.Value.TimeOfDay.ToString());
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

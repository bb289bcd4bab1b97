/*
 * Exit choices shown by MainWindow's close button: cancel, close only the manager, close the
 * manager and the server, or hide. The two close choices broadcast CloseServerMessage through the
 * default WeakReferenceMessenger, and MainWindow's registered handler does the shutdown.
 */
using CommunityToolkit.Mvvm.Messaging;
using System.Windows;

namespace Swan.IPCAS.Server.StartUp.Views
{
    /// <summary>
    /// Interaction logic for ExitNotisDialog.xaml
    /// </summary>
    public partial class ExitNotisDialog : Window
    {
        public ExitNotisDialog() {
            InitializeComponent();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) {
            this.Close();
        }

        private void closeManage_Click(object sender, RoutedEventArgs e) {
            WeakReferenceMessenger.Default.Send(new CloseServerMessage(false));
            this.Close();
        }

        private void closeAll_Click(object sender, RoutedEventArgs e) {
            WeakReferenceMessenger.Default.Send(new CloseServerMessage(true));
            this.Close();
        }

        private void hide_Click(object sender, RoutedEventArgs e) {
            // Hides the main window without ending the application.
            Application.Current.MainWindow.Hide();
            this.Close();
        }
    }
}

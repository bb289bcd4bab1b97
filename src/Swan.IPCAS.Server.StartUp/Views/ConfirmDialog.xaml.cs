/*
 * A modal prompt window with two modes. The DialogType constructor fills Notis from application
 * string resources, shows only ConfirmBtn, and can close itself after closeDelay milliseconds. The
 * string constructor shows a caller-supplied message with CancelBtn and ConfirmBtn2. Each handler
 * sets DialogResult before closing, so ShowDialog returns true for confirm and false for cancel.
 */
using Prism.Ioc;

using System.Threading.Tasks;
using System.Windows;

namespace Swan.IPCAS.Server.StartUp.Views {
    /// <summary>
    /// Interaction logic for ConfirmDialog.xaml
    /// </summary>
    public partial class ConfirmDialog : Window {
        /// <summary>
        /// Each value picks the resource keys used for the notice. The strings come from whichever
        /// language dictionary was merged last, so they follow the current UI language.
        /// </summary>
        public enum DialogType {
            Database,//ip 数据库名 密码 错误
            IPAddress,
            DatabaseName,
            User,
            Password,
            WrongAddress,
            ConnetSuccess,
            ConnetFail,
            TestFirst,
            CheckDogFail
        }
        public ConfirmDialog(DialogType type, int closeDelay = 0) {
            if (closeDelay > 0) {
                // The delay runs on a pool thread and marshals Close back through the dispatcher,
                // because a window may only be closed on its own thread. Closed this way, with no
                // DialogResult set, ShowDialog returns false. Example: closeDelay 3000 closes the
                // dialog about three seconds after construction.
                Task.Run(async () =>
                {
                    await Task.Delay(closeDelay);
                    Application.Current.Dispatcher.Invoke(() => Close());
                });
            }
            InitializeComponent();
            if (type == DialogType.Database) {
                // FindResource throws if the key is absent from every dictionary, and the cast
                // requires the resource to be a string.
                Notis.Text = (string)Application.Current.FindResource("DatabaseVerionTx");
            }
            else if (type == DialogType.IPAddress) {
                Notis.Text = (string)Application.Current.FindResource("IPAddressTx");
            }
            else if (type == DialogType.DatabaseName) {
                Notis.Text = (string)Application.Current.FindResource("DatabaseNameTx");
            }
            else if (type == DialogType.User) {
                Notis.Text = (string)Application.Current.FindResource("UserNameTx");
            }
            else if (type == DialogType.Password) {
                Notis.Text = (string)Application.Current.FindResource("UserPasswordTx");
            }
            else if (type == DialogType.WrongAddress) {
                Notis.Text = (string)Application.Current.FindResource("WrongIPAddressTx");
            }
            else if (type == DialogType.ConnetSuccess) {
                Notis.Text = (string)Application.Current.FindResource("ConnetSuccessTx");
            }
            else if (type == DialogType.ConnetFail) {
                // Three resources joined by newlines produce a three-line notice.
                Notis.Text = (string)Application.Current.FindResource("ConnetFailTx") + "\n"
                    + (string)Application.Current.FindResource("CheckDatabaseTx") + "\n"
                    + (string)Application.Current.FindResource("CheckDatabase2Tx");
            }
            else if (type == DialogType.TestFirst) {
                Notis.Text = (string)Application.Current.FindResource("TestFirstTx");
            }
            else if (type == DialogType.CheckDogFail) {
                Notis.Text = (string)Application.Current.FindResource("DogCheckFail");
            }
            // This mode offers a single confirming button; only Confirm is wired.
            CancelBtn.Visibility = Visibility.Hidden;
            ConfirmBtn2.Visibility = Visibility.Hidden;
            ConfirmBtn.Click += Confirm;
        }

        private void Cancel(object sender, RoutedEventArgs e) {
            // Setting DialogResult is only allowed on a window shown with ShowDialog.
            this.DialogResult = false;
            this.Close();
        }

        private void Confirm(object sender, RoutedEventArgs e) {
            this.DialogResult = true;
            this.Close();
        }
        public ConfirmDialog(string message) {
            InitializeComponent();
            Notis.Text = message;
            // ConfirmBtn is hidden here, and the answer comes from the CancelBtn and ConfirmBtn2
            // pair.
            ConfirmBtn.Visibility = Visibility.Hidden;
            CancelBtn.Click += Cancel;
            ConfirmBtn2.Click += Confirm;
        }
    }

}

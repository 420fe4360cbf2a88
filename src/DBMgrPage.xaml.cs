/*
 * Collects database connection settings for an installer wizard, checks them when the wizard asks
 * to advance, and copies them into static InstallSettings fields. The constructor selects the
 * second database type and hides the type selector, so the Postgres panel appears with its
 * password confirmation field. SetDBTypePanel shows or hides panels by the selected index, and
 * CanNext checks the fields in order, showing the first failure's message.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace WCClientInstaller
{
    /// <summary>
    /// Interaction logic for DBMgrPage.xaml
    /// </summary>
    public partial class DBMgrPage : Page, WizardPage
    {
        private MainWindow mMain;
        public DBMgrPage(MainWindow mw)
        {
            mMain = mw;
            DataContext = new InstallSettings();
            InitializeComponent();
            // Selecting index 1 before updating the panel makes the Postgres panel and
            // repeat-password box visible, and hiding DBTypes afterwards leaves no way to change
            // that choice.
            DBTypes.SelectedIndex = 1;
            SetDBTypePanel();
            DBTypeHint.Visibility = System.Windows.Visibility.Hidden;
            DBTypes.Visibility = System.Windows.Visibility.Hidden;
        }

        /// <summary>
        /// Index 0 collapses the whole Postgres panel, index 1 shows it with the repeat-password
        /// field, and any other index shows it without that field.
        /// </summary>
        private void SetDBTypePanel()
        {
            if (DBTypes.SelectedIndex == 0)
            {
                Postgres.Visibility = System.Windows.Visibility.Collapsed;
            }
            else if (DBTypes.SelectedIndex == 1)
            {
                Postgres.Visibility = System.Windows.Visibility.Visible;
                ReDBPasswordLabel.Visibility = System.Windows.Visibility.Visible;
                ReDBPassword.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                Postgres.Visibility = System.Windows.Visibility.Visible;
                ReDBPasswordLabel.Visibility = System.Windows.Visibility.Collapsed;
                ReDBPassword.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        private void DBType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SetDBTypePanel();
        }

        private void ShowErrorMsg(string Msg)
        {
            ErrorMsg.Content = Msg;
            ErrorMsg.Visibility = System.Windows.Visibility.Visible;
        }

        public bool CanNext()
        {
            // The type is stored before any check, so index 0 is recorded even though it skips
            // validation.
            InstallSettings.DBType = DBTypes.SelectedIndex;
            if (DBTypes.SelectedIndex == 0)
            {
                return true;    // no db server setup so nothing to check
            }
            // The port is only checked for being non-empty, not for being numeric.
            if (String.IsNullOrEmpty(DBPort.Text))
            {
                ShowErrorMsg("Port is empty");
                return false;
            }
            if (String.IsNullOrEmpty(DBUserName.Text))
            {
                ShowErrorMsg("User name is empty");
                return false;
            }
            if (String.IsNullOrEmpty(DBPassword.Password))
            {
                ShowErrorMsg("Password is empty");
                return false;
            }
            if (String.Compare(DBPassword.Password, ReDBPassword.Password) != 0)
            {
                ShowErrorMsg("Password doesn't match");
                return false;
            }
            if (DBPassword.Password.Contains("@") || DBPassword.Password.Contains(":") || DBPassword.Password.Contains("/"))
            {
                ShowErrorMsg("Password can not contain: @:/");
                return false;
            }
            if (DBTypes.SelectedIndex != 1 && string.Compare(DBPassword.Password, ReDBPassword.Password) != 0)
            {
                ShowErrorMsg("Password does not match");
                return false;
            }

            // Settings are written only after every check passes, so a failed attempt leaves
            // earlier values in place.
            InstallSettings.DBPassword = DBPassword.Password;
            InstallSettings.DBUserName = DBUserName.Text;
            InstallSettings.DBPort = DBPort.Text;

            return true;
        }

        /// <summary>
        /// These hooks return true unconditionally, so this page never blocks going back, showing,
        /// hiding or retrying.
        /// </summary>
        public bool CanPrevious()
        {
            return true;
        }

        public bool OnShow()
        {
            return true;
        }

        public bool OnHide()
        {
            return true;
        }

        public bool OnRetry()
        {
            return true;
        }
    }
}

/*
 * Lets the user edit the proxy settings held in InstallSettings: the constructor copies the stored
 * values into the fields, and Save writes them back. Both Save and Cancel return control to the
 * owning MainWindow through CancelConfigProxy. Every WizardPage member returns true, so the page
 * never blocks navigation or skips itself.
 */
using System.Windows.Controls;
using System.Windows;

// 添加安装向导
// 输入代理接口
namespace WCClientInstaller
{
    public partial class ProxyPage : Page, WizardPage
    {
        /// <summary>
        /// Owning window, kept so both buttons can leave this page.
        /// </summary>
        private MainWindow mMain;
        public ProxyPage(MainWindow mw)
        {
            InitializeComponent();
            mMain = mw;
            this.UseProxy.IsChecked = InstallSettings.UseProxy;
            this.Addr.Text = InstallSettings.PorxyAddr;
            this.Port.Text = InstallSettings.ProxyPort;
            this.UserName.Text = InstallSettings.ProxyUser;
            this.Password.Text = InstallSettings.ProxyPwd;
            this.ByPassList.Text = InstallSettings.ProxyByPass;
        }
        #region WizardPage interface
        public bool CanNext()
        {
            return true;
        }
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
        #endregion WizardPage interface

        // 取消配置代理
        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            // Leaves without writing anything, so any edits in the fields are dropped.
            this.mMain.CancelConfigProxy();
        }

        // 保存代理配置
        private void SaveBtn_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked.Value needs the checkbox to hold true or false, not null.
            InstallSettings.UseProxy    = this.UseProxy.IsChecked.Value;
            InstallSettings.PorxyAddr   = this.Addr.Text;
            InstallSettings.ProxyPort   = this.Port.Text;
            InstallSettings.ProxyUser   = this.UserName.Text;
            InstallSettings.ProxyPwd    = this.Password.Text;
            InstallSettings.ProxyByPass = this.ByPassList.Text;
            // Same exit as Cancel, reached only after all six settings are stored.
            this.mMain.CancelConfigProxy();
        }
    }
}

using System.Windows;
using System.Windows.Controls;

namespace WCClientInstaller
{
    /// <summary>
    /// Interaction logic for WelcomePage.xaml
    /// </summary>
    public partial class WelcomePage : Page, WizardPage
    {
        public WelcomePage()
        {
            InitializeComponent();
            
            BuildNo.Text = "Build: " + InstallSettings.PackageVersion;
            Copyright.Text = InstallSettings.CopyRight;
            // Falls back to InstallProductName when ProductName is null or empty.
            if (string.IsNullOrEmpty(InstallSettings.ProductName))
            {
                ProductName.Text = InstallSettings.InstallProductName;
            }
            else
            {
                ProductName.Text = InstallSettings.ProductName;
            }
        }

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
    }
}

using System.Windows.Controls;
using System.Windows.Media;
using System.IO;
using System.Windows;

/// <summary>
/// Interaction logic for EulaPage.xaml
/// </summary>
namespace WCClientInstaller
{
    public partial class EulaPage : Page, WizardPage
    {
        public EulaPage()
        {
            InitializeComponent();
            // An RTF resource from InstallUtils takes priority. The built-in Eula string is used
            // only when it is null.
            byte[] btRes = InstallUtils.ResEula;
            if (btRes != null)
            {
                MemoryStream stream = new MemoryStream(btRes);
                // Loading into the selection of the still-empty box fills the whole document.
                this.richTextBox.Selection.Load(stream, DataFormats.Rtf);
            }
            else
            {
                // Encoding.Default is the machine's ANSI code page, so the built-in text must be
                // RTF that fits it, normally plain ASCII with escapes.
                byte[] btEula = System.Text.Encoding.Default.GetBytes(WCClientInstaller.Properties.Resources.Eula);
                MemoryStream stream = new MemoryStream(btEula);
                this.richTextBox.Selection.Load(stream, DataFormats.Rtf);
            }
            this.richTextBox.IsReadOnly = true;
        }

        #region WizardPage interface

        /// <summary>
        /// Called to ask the page if the Next button should be enabled.
        /// </summary>
        /// <returns>true of the Next button should be enabled.</returns>
        public bool CanNext()
        {
            // Besides answering, this recolours the checkbox: red tells the user why Next is
            // blocked, and dark gray shows it is accepted.
            if (this.consentCheckbox.IsChecked.Value)
            {
                this.consentCheckbox.Foreground = new SolidColorBrush(Colors.DarkGray);
                return true;
            }
            else
            {
                this.consentCheckbox.Foreground = new SolidColorBrush(Colors.Red);
                return false;
            }
        }
        /// <summary>
        /// Called to ask the page if the Previous button should be enabled
        /// </summary>
        /// <returns>true if the Previous button should be enabled.</returns>
        public bool CanPrevious()
        {
            return true;
        }

        /// <summary>
        /// Called to notify the page that it is being shown.
        /// </summary>
        /// <returns>true to indicate the page is ready to be displayed, or
        /// false if this page should be skipped.</returns>
        public bool OnShow()
        {
            return true;
        }

        /// <summary>
        /// Called to notify the page that the user is trying to leave it.
        /// </summary>
        /// <returns>true to indicate the page is okay about the user
        /// leaving it, or false if the user is to be forced to stay.</returns>
        public bool OnHide()
        {
            return true;
        }

        #endregion WizardPage interface

        /// <summary>
        /// Only the Checked event is wired, so unchecking keeps the current colour until CanNext
        /// paints it red again.
        /// </summary>
        private void consentCheckbox_Checked(object sender, RoutedEventArgs e)
        {
            if (this.consentCheckbox.IsChecked.Value)
                this.consentCheckbox.Foreground = new SolidColorBrush(Colors.Black);
        }

        public bool OnRetry()
        {
            return true;
        }
    }
}

/*
 * Shows the end of an uninstall, plus any error passed to ShowError. Every WizardPage member
 * returns true, so the page never holds the user back and is never skipped.
 */
using System.Windows.Controls;

namespace WCClientInstaller
{
    public partial class UnInstallCompletePage : Page, WizardPage
    {
        public UnInstallCompletePage()
        {
            this.InitializeComponent();
        }
        /// <summary>
        /// Overwrites both error text blocks, leaving the buttons unchanged.
        /// </summary>
        public void ShowError(string Subject, string Text)
        {
            this.ErrorSubject.Text = Subject;
            this.ErrorText.Text = Text;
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
    }
}

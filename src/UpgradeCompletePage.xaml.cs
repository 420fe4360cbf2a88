using System.Windows.Controls;

namespace WCClientInstaller
{
    /// <summary>
    /// Interaction logic for UpgradeCompletePage.xaml
    /// </summary>
    public partial class UpgradeCompletePage : Page, WizardPage
    {
        public UpgradeCompletePage()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Shows the error, without changing the button's
        /// </summary>
        /// <param name="Text">Text.</param>
        public void ShowError(string Subject, string Text)
        {
            // Only the two text blocks change, so a page showing an error still lets the user go
            // on or back.
            this.ErrorSubject.Text = Subject;
            this.ErrorText.Text = Text;
        }

        #region WizardPage interface
       
        /// <summary>
        /// Called to ask the page if the Next button should be enabled.
        /// </summary>
        /// <returns>true of the Next button should be enabled.</returns>
        public bool CanNext()
        {
            // The page holds no input, so Next is never blocked here.
            return true;
        }

        /// <summary>
        /// Called to ask the page if the Previous button should be enabled.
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
            // Never asks to be skipped, even when ShowError was not called and both texts are
            // empty.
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

        /// <summary>
        /// A retry is always accepted, since the page does no work of its own to repeat.
        /// </summary>
        public bool OnRetry()
        {
            return true;
        }
        #endregion WizardPage interface
        
    }
}

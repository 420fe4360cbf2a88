using System.Windows.Controls;

namespace WCClientInstaller
{
    /// <summary>
    /// Interaction logic for CompletePage.xaml
    /// </summary>
    public partial class CompletePage : Page, WizardPage
    {
        public CompletePage()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Shows the error, without changing the button's
        /// </summary>
        /// <param name="Text">Text.</param>
        public void ShowError(string Subject, string Text)
        {
            // Only the two text blocks change. Because every WizardPage answer is true, the user
            // can still leave after an error.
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
            // Always true, because the page holds no input that must be filled before going on.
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
            // Shown even when no error was set, in which case both text blocks are empty.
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
        /// There is nothing to repeat here, so a retry is simply accepted.
        /// </summary>
        public bool OnRetry()
        {
            return true;
        }
        #endregion WizardPage interface
    }
}

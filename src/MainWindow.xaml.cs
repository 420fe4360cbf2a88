/*
 * Builds a setup wizard whose pages and ordered task list depend on InstallSettings: new
 * installation, removal, or, when neither flag is set, upgrade. Back and Next move through mPages,
 * asking each WizardPage first. Every mode ends with CommitPage, which is given this window,
 * followed by a mode-specific complete page whose ShowError is kept in mShowError. The public
 * OnInstallFailed and OnInstallCompleted set the window's end states. After a failure, Next
 * becomes Retry and Cancel gives up. After completion, the complete page shows and Next becomes
 * Finish.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Shell;

namespace WCClientInstaller
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml: the wizard's pages, its buttons and the tasks that
    /// CommitPage runs.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Static and public, but the constructor replaces it, so a new window never inherits an
        /// earlier window's tasks.
        /// </summary>
        public static List<InstallTask> mTaskList = new List<InstallTask>();

        private List<Page> mPages = new List<Page>();
        /// <summary>
        /// Index into mPages of the page on screen; only ShowPage changes it, and CurrentPage and
        /// UpdateButtons read it.
        /// </summary>
        private int mCurrent = 0;
        private CommitPage mCommitPage;
        private Page mCompletePage;
        private Action<string, string> mShowError;
        /// <summary>
        /// Set by OnInstallFailed; while true, Next retries and Cancel gives up instead of closing,
        /// and both handlers clear it.
        /// </summary>
        private bool mFailed = false;
        /// <summary>
        /// Set once the complete page is reached; from then on Next closes the window.
        /// </summary>
        private bool mFinished = false;

        public MainWindow()
        {
            InitializeComponent();
            Title = InstallSettings.ProductName + " Setup";

            mTaskList = new List<InstallTask>();
            mPages.Add(new WelcomePage());
            // Only the new-installation branch adds pages between Welcome and the commit page.
            if (InstallSettings.NewInstallation)
            {
                mPages.Add(new EulaPage());
                mPages.Add(new DBMgrPage(this));
                CompletePage complete = new CompletePage();
                mCompletePage = complete;
                mShowError = complete.ShowError;

                // Tasks keep the order they are added in; the third argument is null except for
                // the STOPSVC, DELETESVC and STARTSVC tasks, where it holds a service name.
                AddTask("PREPAREFILES", "Prepare the client's files", null);
                AddTask("INSTALLCLIENT", "Install the client", null);
                AddTask("INSTALLSELF", "Install the setup program", null);
                AddTask("CONFIGDB", "Configure the database", null);
                AddTask("FINALIZE", "Register the client", null);
            }
            else if (InstallSettings.RemoveInstallation)
            {
                UnInstallCompletePage complete = new UnInstallCompletePage();
                mCompletePage = complete;
                mShowError = complete.ShowError;

                AddTask("STOPDESKTOPAGENT", "Stop the client", null);
                // ARM machines get no file monitoring service tasks, here and in the upgrade
                // branch.
                if (!InstallSettings.IsARM)
                {
                    AddTask("STOPSVC", "Stop the file monitoring service", "GladFileMonSvc");
                    AddTask("DELETESVC", "Delete the file monitoring service", "GladFileMonSvc");
                }
                if (InstallSettings.ServerAgentInstallation)
                {
                    AddTask("STOPSVC", "Stop the cloud access service", "GladGroupSvc");
                    AddTask("DELETESVC", "Delete the cloud access service", "GladGroupSvc");
                }
                AddTask("FINALIZEUNINSTALL", "Unregister the client", null);
                AddTask("REMOVECLIENT", "Remove the client's files", null);
            }
            else
            {
                UpgradeCompletePage complete = new UpgradeCompletePage();
                mCompletePage = complete;
                mShowError = complete.ShowError;

                AddTask("STOPWCCLIENT", "Stop the client", null);
                if (!InstallSettings.IsARM)
                {
                    AddTask("STOPSVC", "Stop the file monitoring service", "GladFileMonSvc");
                }
                AddTask("PREPAREUPGRADEFILES", "Prepare the client's files", null);
                AddTask("UPGRDAECLIENT", "Upgrade the client", null);
                AddTask("INSTALLSELF", "Install the setup program", null);
                AddTask("GLADSETUP", "Configure the client", null);
                if (!InstallSettings.IsARM)
                {
                    AddTask("STARTSVC", "Start the file monitoring service", "GladFileMonSvc");
                }
                AddTask("FINALIZEUPGRADE", "Register the upgrade", null);
            }

            // The commit and complete pages always come last, in that order, so UpdateButtons can
            // treat every index below the commit page as still editable.
            mCommitPage = new CommitPage(this);
            mPages.Add(mCommitPage);
            mPages.Add(mCompletePage);

            // If the welcome page's OnShow declines, the next page forward that accepts is shown
            // instead.
            ShowPage(0, 1);
        }

        private void AddTask(String name, String desc, String para1)
        {
            mTaskList.Add(new InstallTask(name, desc, para1));
        }

        /// <summary>
        /// Casts on every read, so any Page put in mPages must implement WizardPage or this throws
        /// InvalidCastException.
        /// </summary>
        private WizardPage CurrentPage
        {
            get { return (WizardPage)mPages[mCurrent]; }
        }

        /// <summary>
        /// Shows the first page from index on, going by step, whose OnShow agrees to be shown.
        /// </summary>
        private void ShowPage(int index, int step)
        {
            // Example: Back from index 3 calls ShowPage(2, -1); if page 2 declines, page 1 is
            // tried, then 0. If no page in range accepts, mCurrent and the frame stay as they
            // were, but the buttons are still refreshed.
            for (; index >= 0 && index < mPages.Count; index += step)
            {
                if (((WizardPage)mPages[index]).OnShow())
                {
                    mCurrent = index;
                    MainFrame.Navigate(mPages[index]);
                    break;
                }
            }
            UpdateButtons();
        }

        // Only the buttons move between pages: the frame's own back and forward keys are refused.
        private void MainFrame_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            if (e.NavigationMode != NavigationMode.New)
            {
                e.Cancel = true;
            }
        }

        private void UpdateButtons()
        {
            // Example for a new installation (Welcome, Eula, DBMgr, Commit, Complete): the commit
            // page is index 3. On index 1 all four buttons are on, on 3 all are off, and on 4 only
            // Next is on, which OnInstallCompleted labels Finish.
            bool beforeCommit = mCurrent < mPages.IndexOf(mCommitPage);
            BackBtn.IsEnabled = beforeCommit && mCurrent > 0;
            NextBtn.IsEnabled = mPages[mCurrent] != mCommitPage;
            CancelBtn.IsEnabled = beforeCommit;
            ProxyBtn.IsEnabled = beforeCommit;
        }

        private void NextBtn_Click(object sender, RoutedEventArgs e)
        {
            // Finish is checked before Retry, and the page itself is asked only when neither state
            // holds.
            if (mFinished)
            {
                Close();
                return;
            }
            if (mFailed)
            {
                // The Retry state and label are reset before OnRetry, so a later OnInstallFailed
                // starts from a clean state.
                mFailed = false;
                NextBtn.Content = "Next >";
                UpdateButtons();
                TaskbarItemInfo.ProgressState = TaskbarItemProgressState.Normal;
                mCommitPage.OnRetry();
                return;
            }
            // OnHide runs only if CanNext agrees, and the page changes only if both return true.
            if (CurrentPage.CanNext() && CurrentPage.OnHide())
            {
                ShowPage(mCurrent + 1, 1);
            }
        }

        private void BackBtn_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentPage.CanPrevious() && CurrentPage.OnHide())
            {
                ShowPage(mCurrent - 1, -1);
            }
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            if (mFailed)
            {
                mFailed = false;
                // The first task not yet done, or done without success, is taken as the failed
                // one; if none matches, the error text is empty.
                InstallTask failed = mTaskList.FirstOrDefault(t => !t.Done || !t.Success);
                mShowError(InstallSettings.ProductName + " Setup did not complete",
                    failed == null ? "" : failed.LastReason);
                // After giving up, the window still moves to the complete page, which has just
                // received the error text through mShowError.
                OnInstallCompleted();
                return;
            }
            Close();
        }

        private void ProxyBtn_Click(object sender, RoutedEventArgs e)
        {
            // The proxy page is not in mPages, so mCurrent keeps pointing at the page underneath
            // and CancelConfigProxy can return to it.
            MainFrame.Navigate(new ProxyPage(this));
            BackBtn.IsEnabled = false;
            NextBtn.IsEnabled = false;
            ProxyBtn.IsEnabled = false;
        }

        public void CancelConfigProxy()
        {
            // Navigates directly instead of through ShowPage, so that page's OnShow is not asked
            // again.
            MainFrame.Navigate(mPages[mCurrent]);
            UpdateButtons();
        }

        public void OnInstallCompleted()
        {
            mFinished = true;
            TaskbarItemInfo.ProgressState = TaskbarItemProgressState.None;
            // The complete page is the last one, so if its OnShow declines, the frame is left
            // where it was.
            ShowPage(mPages.IndexOf(mCompletePage), 1);
            NextBtn.Content = "Finish";
        }

        public void OnInstallFailed()
        {
            mFailed = true;
            TaskbarItemInfo.ProgressState = TaskbarItemProgressState.Error;
            // Set directly rather than through UpdateButtons, whose rules keep Next and Cancel off
            // while the commit page is shown.
            NextBtn.Content = "Retry";
            NextBtn.IsEnabled = true;
            CancelBtn.IsEnabled = true;
        }

        // CommitPage's worker thread calls these, so they go through the Dispatcher.
        public void StartProgress()
        {
            // BeginInvoke queues the change and returns at once, so the caller never waits on the
            // UI thread.
            Dispatcher.BeginInvoke(new Action(() => TaskbarItemInfo.ProgressState = TaskbarItemProgressState.Normal));
        }

        public void StopProgress()
        {
            Dispatcher.BeginInvoke(new Action(() => TaskbarItemInfo.ProgressState = TaskbarItemProgressState.None));
        }

        public void SetProgressValue(double value)
        {
            Dispatcher.BeginInvoke(new Action(() => TaskbarItemInfo.ProgressValue = value));
        }

        public void SetProgressDescription(string text)
        {
            Dispatcher.BeginInvoke(new Action(() => TaskbarItemInfo.Description = text));
        }
    }
}

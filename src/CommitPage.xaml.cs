/*
 * Runs the installer's task list on a background worker and shows its progress. A worker started
 * in the constructor waits on a reset event until OnShow sets it, then walks MainWindow.mTaskList
 * in order, skipping tasks already done and successful. HandleTask maps each TaskName to a step
 * that unpacks or copies packages, registers shell handlers, sets up a PostgreSQL database, writes
 * registry values or controls services; steps record Done, Success and LastReason on their
 * InstallTask and return false to stop the run. Status reaches the UI thread through
 * ReportProgress, with 101 marking the final outcome, and OnRetry starts a new worker over the
 * same list.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Threading;
using System.ComponentModel;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.ServiceProcess;
using System.Drawing;
using Npgsql;
using System.Text;

namespace WCClientInstaller
{
    /// <summary>
    /// Interaction logic for CommitPage.xaml
    /// </summary>
    public partial class CommitPage : Page, WizardPage
    {
        /// <summary>
        /// Gate for worker_DoWork. It starts unsignaled, so a worker created in the constructor or
        /// in OnRetry blocks until OnShow calls Set. OnHide resets it so a worker started later
        /// waits again.
        /// </summary>
        ManualResetEvent mStartEvent = new ManualResetEvent(false);
        private bool mShow = false;
        private MainWindow mMain;
        /// <summary>
        /// Step headline built by HandleTask on the worker thread and read by
        /// worker_ProgressChanged on the UI thread. ReportProgress posts asynchronously, so the
        /// handler shows whatever value the field holds when it runs, not necessarily the value at
        /// the moment of the report.
        /// </summary>
        string mStatusText = "";
        /// <summary>
        /// Detail text set by SetStatusProgress before it reports. The UI handler overwrites it
        /// whenever a report carries a non-null UserState, so the last detail message survives
        /// later reports that carry none.
        /// </summary>
        string mSubstatus = "";
        /// <summary>
        /// Branding registry key passed with InstallSettings.MainColor to AddGladBrandingRegValue
        /// in PrepareForLaunch.
        /// </summary>
        private const string IDBR_MAIN_COLOR = "222";

        /// <summary>
        /// Keeps the main window for progress and completion callbacks and starts the first worker
        /// at once; that worker does nothing until OnShow signals mStartEvent. ProgressChanged is
        /// raised on the thread that called RunWorkerAsync, so when the page is built on the UI
        /// thread the handler may touch its controls.
        /// </summary>
        public CommitPage(MainWindow mw)
        {
            mMain = mw;
            InitializeComponent();

            BackgroundWorker worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;
            worker.DoWork += worker_DoWork;
            worker.ProgressChanged += worker_ProgressChanged;

            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Runs on a thread-pool thread. The sender is the BackgroundWorker itself and is handed
        /// down to every step, which casts it back to report progress.
        /// </summary>
        void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Blocks until the page is shown, so no task runs while the page is still hidden.
            mStartEvent.WaitOne();

            mMain.StartProgress();

            mMain.SetProgressValue(0.0);

            // A task counts as finished only when both Done and Success are true, so on a retry
            // finished tasks are skipped and the rest run again in list order. Example: with tasks
            // A, B and C where A succeeded and B failed, a retry runs B and then C.
            for (int i = 0; i < MainWindow.mTaskList.Count; i++)
            {

                if (!MainWindow.mTaskList[i].Done || !MainWindow.mTaskList[i].Success)
                {
                    // Cleared before the step runs so a step that returns before setting Done,
                    // such as InstallClient failing to create the install folder, is not left
                    // marked done from an earlier attempt.
                    MainWindow.mTaskList[i].Done = false;

                    bool result = HandleTask(sender, i, MainWindow.mTaskList[i]);
                    if (!result)
                    {
                        // The first failure ends the run; later tasks stay untouched until a retry
                        // walks the list again.
                        OnTaskFailed(sender, i, MainWindow.mTaskList[i]);
                        return;
                    }

                }

            }

            // Reached only when every pending task returned true.
            OnTaskCompleted(sender);

            mMain.StopProgress();


        }

        void OnTaskFailed(object sender, int index, InstallTask it)
        {
            (sender as BackgroundWorker).ReportProgress(101, "@failed:" + it.LastReason);
        }


        /// <summary>
        /// Publishes the step headline and bar position, then dispatches on TaskName.
        /// String.Compare with ignoreCase true makes the match case-insensitive, so "stopsvc" and
        /// "STOPSVC" select the same step. The step's bool result decides whether the run goes on,
        /// and any exception escaping a step is caught here and turned into a failed task whose
        /// LastReason is the exception message.
        /// </summary>
        bool HandleTask(object sender, int index, InstallTask it)
        {

            try
            {
                // Example: with 5 tasks and index 2 this gives "Step 3 of 5:  " followed by the
                // task description, with two spaces after the colon.
                mStatusText = "Step " + (index + 1) + " of " + (MainWindow.mTaskList.Count) + ":  " + it.TaskDesc;
                // Clears the detail line so text from the previous task is not shown under the new
                // headline.
                mSubstatus = "";
                (sender as BackgroundWorker).ReportProgress(0);

                mMain.SetProgressDescription(mStatusText);

                // The bar shows the share of tasks before this one: index 2 of 5 gives 0.4, and
                // the last task starts at (n-1)/n rather than 1.0.
                mMain.SetProgressValue(((double)index) / MainWindow.mTaskList.Count);

               
                // Each branch returns the step's own result; the names compared here must match
                // the TaskName values in MainWindow.mTaskList exactly apart from letter case.
                if (String.Compare(it.TaskName, "PREPAREFILES", true) == 0)
                {
                    return PrepareClientFiles(sender, it);
                }
                else if (String.Compare(it.TaskName, "INSTALLCLIENT", true) == 0)
                {
                    return InstallClient(sender, it);
                }
                else if (String.Compare(it.TaskName, "CONFIGDB", true) == 0)
                {
                    return ConfigDataBase(sender, it);
                }
                else if (String.Compare(it.TaskName, "FINALIZE", true) == 0)
                {
                    return Finalize(sender, it);
                }
                else if (String.Compare(it.TaskName, "STOPWCCLIENT", true) == 0)
                {
                    return StopWindowsClient(sender, it);
                }
                else if (String.Compare(it.TaskName, "PREPAREUPGRADEFILES", true) == 0)
                {
                    return PrepareUpgradeClientFiles(sender, it);
                }
                else if (String.Compare(it.TaskName, "UPGRDAECLIENT", true) == 0)
                {
                    return UpgradeClient(sender, it);
                }
                else if (String.Compare(it.TaskName, "GLADSETUP", true) == 0)
                {
                    return RunUpgradeSetup(sender, it);
                }
                else if (String.Compare(it.TaskName, "FINALIZEUPGRADE", true) == 0)
                {
                    return FinalizeUpgrade(sender, it);
                }
                else if (String.Compare(it.TaskName, "STOPSVC", true) == 0)
                {
                    return StopService(sender, it);
                }
                else if (String.Compare(it.TaskName, "STARTSVC", true) == 0)
                {
                    return StartService(sender, it);
                }
                else if (String.Compare(it.TaskName, "DELETESVC", true) == 0)
                {
                    return DeleteService(sender, it);
                }
                else if (String.Compare(it.TaskName, "REMOVECLIENT", true) == 0)
                {
                    return RemoveClient(sender, it);
                }
                else if (String.Compare(it.TaskName, "FINALIZEUNINSTALL", true) == 0)
                {
                    return FinalizeUninstall(sender, it);
                }
                else if (String.Compare(it.TaskName, "INSTALLSELF", true) == 0)
                {
                    return InstallSelf(sender, it);
                }
                else if (String.Compare(it.TaskName, "STOPDESKTOPAGENT", true) == 0)
                {
                    // Inline step that kills the client processes and then succeeds, since
                    // EnureProcessClose swallows every per-process error.
                    EnureProcessClose();
                    it.Done = true;
                    it.Success = true;
                    return true;
                }
                else
                {
                    // Names not listed above get this reason and are marked done and failed.
                    it.LastReason = "Unknown Command";
                    it.Done = true;
                    it.Success = false;
                }
            }
            catch (Exception e)
            {
                // Exceptions from any step land here, including those from file copies and service
                // calls that the steps do not catch themselves.
                it.Done = true;
                it.Success = false;
                it.LastReason = e.Message;
                return false;
            }

            return true;
        }

        void OnTaskCompleted(object sender)
        {
            (sender as BackgroundWorker).ReportProgress(101, "@success");
        }
        void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // For ordinary reports strFinalStatus stays empty, which matches neither marker and
            // falls through to the progress branch.
            string strFinalStatus = e.ProgressPercentage == 101 ? e.UserState.ToString() : "";
            if (strFinalStatus == "@success")
            {
                mMain.OnInstallCompleted();
            }
            else if (strFinalStatus.StartsWith("@failed:"))
            {
                ProGrid.Visibility = Visibility.Hidden;
                // Substring(8) drops the "@failed:" prefix, which is exactly eight characters
                // long.
                ErrorReason.Text = strFinalStatus.Substring(8);
                ErrorReason.Visibility = Visibility.Visible;
                SubStatus.Visibility = Visibility.Hidden;

                mMain.OnInstallFailed();
            }
            else
            {
                // Values come both from fixed SetStatusProgress percentages and from wait loops
                // that count from 0 or 1 up to 100, so the bar can move back when a step starts a
                // wait loop.
                InstallProgress.Value = e.ProgressPercentage;
                ProgressLable.Content = mStatusText;
                // Shows the stored detail first; a report with a UserState replaces it and stores
                // it, so later reports without state keep that text.
                SubStatus.Text = mSubstatus;

                if (e.UserState != null)
                {
                    SubStatus.Text = e.UserState.ToString();
                    mSubstatus = SubStatus.Text;
                }
                
                // Errors from updating the main window's description are swallowed so they cannot
                // break the progress display.
                try
                {
                    mMain.SetProgressDescription(mStatusText);
                }
                catch (Exception oe)
                {

                }
            }
        }

        /// <summary>
        /// Stores the detail text in the shared field and reports only the percentage;
        /// worker_ProgressChanged reads the text from mSubstatus rather than from UserState. The
        /// sender must be the running BackgroundWorker, which holds for every step because each
        /// passes on the sender it was given.
        /// </summary>
        void SetStatusProgress(object sender, string status, int progress)
        {
            mSubstatus = status;
            (sender as BackgroundWorker).ReportProgress(progress);
        }

        /// <summary>
        /// Writes the two package zips embedded in the installer to disk and unpacks both into
        /// InstallSettings.InstallTempRoot. After each unzip it saves InstallUtils.mTotalFiles as
        /// the base or full count; InstallClient puts those counts back into mTotalFiles before
        /// copying the matching package.
        /// </summary>
        private bool PrepareClientFiles(object sender, InstallTask it)
        {
            Assembly myAssembly = Assembly.GetExecutingAssembly();

            SetStatusProgress(sender, "Discover base package", 10);
            // A missing resource yields a null stream and CopyTo then throws; HandleTask reports
            // that exception message as the task failure.
            using (Stream stream = myAssembly.GetManifestResourceStream("WCClientInstaller.package.WindowsPkg.zip"))
            {
                using (FileStream fileStream = File.Create(InstallSettings.BasePackagePath))
                {
                    stream.CopyTo(fileStream);
                    fileStream.Close();
                }
            }

            SetStatusProgress(sender, "Discover full client package", 10);
            using (Stream stream = myAssembly.GetManifestResourceStream(InstallSettings.FullPackageName))
            {
                using (FileStream fileStream = File.Create(InstallSettings.FullPackagePath))
                {
                    stream.CopyTo(fileStream);
                    fileStream.Close();
                }

            }


            // Set only after both zips are written, so an exception before this point is left to
            // HandleTask's catch.
            it.Done = true;

            // UnzipFile reports failure as a non-empty string and success as null or empty; the
            // InstallUtils calls throughout this class follow the same convention.
            it.LastReason = InstallUtils.UnzipFile(InstallSettings.BasePackagePath, InstallSettings.InstallTempRoot, sender);
            if (!String.IsNullOrEmpty(it.LastReason))
            {
                it.Success = false;
                return false;
            }
            // Must be read right after the base unzip, before the full unzip changes mTotalFiles.
            InstallUtils.mTotalBaseFiles = InstallUtils.mTotalFiles;

            it.LastReason = InstallUtils.UnzipFile(InstallSettings.FullPackagePath, InstallSettings.InstallTempRoot, sender);
            if (!String.IsNullOrEmpty(it.LastReason))
            {
                it.Success = false;
                return false;
            }
            InstallUtils.mTotalFullFiles = InstallUtils.mTotalFiles;



            it.Success = true;

            return true;
        }

        /// <summary>
        /// Creates the install folder, copies the unpacked base package and then the full package
        /// into it, and fetches the two browser extension files. Folder creation and package copies
        /// fail the task; a failed download is only traced and its destination file deleted, and
        /// the install goes on.
        /// </summary>
        private bool InstallClient(object sender, InstallTask it)
        {
            try
            {
                
                Trace.WriteLine("[wcinstaller][" +InstallSettings.InstallPath+ "]");
                if (!Directory.Exists(InstallSettings.InstallPath))
                {
                    Directory.CreateDirectory(InstallSettings.InstallPath);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("[wcinstaller][" + InstallSettings.InstallPath + "]" +e.Message);
                it.LastReason = e.Message;
                it.Success = false;
                return false;
            }

            it.Done = true;

            SetStatusProgress(sender, "install base package", 10);

            // Restores the base package's file count saved by PrepareClientFiles, so CopyFolder
            // measures its progress against that package.
            InstallUtils.mTotalFiles = InstallUtils.mTotalBaseFiles;
            // The base package goes first and the full package is copied into the same folder
            // afterwards.
            it.LastReason = InstallUtils.CopyFolder(sender, InstallSettings.UnzippedBasePackagePath, InstallSettings.InstallPath);
            if (!String.IsNullOrEmpty(it.LastReason))
            {
                it.Success = false;
                return false;
            }

            SetStatusProgress(sender, "install full package", 10);

            InstallUtils.mTotalFiles = InstallUtils.mTotalFullFiles;
            it.LastReason = InstallUtils.CopyFolder(sender, InstallSettings.UnzippedFullPackagePath, InstallSettings.InstallPath);
            if (!String.IsNullOrEmpty(it.LastReason))
            {
                it.Success = false;
                return false;
            }

            SetStatusProgress(sender, "Download browser extension", 10);
            // A failed 64-bit download does not stop the install; the same holds for the 32-bit
            // download below. A failed delete is traced as well and also ignored.
            if (!String.IsNullOrEmpty(InstallUtils.DownloadFile(InstallSettings.ChromeDownloadUrl64, InstallSettings.ChromeDestPath64, sender)))
            {
                Trace.WriteLine("[wci]failed to download 64 chrome");
                try
                {
                    File.Delete(InstallSettings.ChromeDestPath64);
                }
                catch (Exception se)
                {
                    Trace.WriteLine("[wci]failed to download 64 chrome, delete ex:" + se.Message);
                }
            }
            if (!String.IsNullOrEmpty(InstallUtils.DownloadFile(InstallSettings.ChromeDownloadUrl32, InstallSettings.ChromeDestPath32, sender)))
            {
                Trace.WriteLine("[wci]failed to download 32 chrome");
                try
                {
                    File.Delete(InstallSettings.ChromeDestPath32);
                }
                catch (Exception se)
                {
                    Trace.WriteLine("[wci]failed to download 32 chrome, delete ex:" + se.Message);
                }
            }
            InstallUtils.mTotalFullFiles = InstallUtils.mTotalFiles;

            it.Success = true;

            return true;
        }

        /// <summary>
        /// Registers each shell handler as a COM module and then hooks its class identifier under
        /// shell object keys: the context menu handler and shell folder, the drag and drop handler,
        /// the copy hook handler and four icon overlays. The first non-empty reason stops the
        /// sequence and leaves earlier registrations in place. UnRegisterShellExtension repeats the
        /// same identifiers and DLL paths, so a change here must be mirrored there.
        /// </summary>
        private bool RegisterShellExtension(object sender, InstallTask it)
        {
            SetStatusProgress(sender, "Register Windows Explorer Shell Extensions", 10);

            SetStatusProgress(sender, "Register Context Menu Handler", 12);

            // The context menu handler and the shell folder below live in one DLL and share their
            // second and third identifiers.
            it.LastReason = InstallUtils.RegisterCOMModule("NextWosShellExt.ContextMenuHandler",
                "{81695C6B-C2CA-492F-951D-5469840B2098}",
                    "{529EFCA1-C031-496E-8698-3D8DF5EA3021}",
                    "{A06E4450-5021-4806-8D38-4C2A5391DA8B}",
                     "TrioFox Context Menu Handler",
                    InstallSettings.InstallPath + "\\TallanorShellProxy.dll");

            if (!String.IsNullOrEmpty(it.LastReason))
            {
                it.Success = false;
                return false;
            }



            it.LastReason = InstallUtils.RegisterCOMModule("NextWosShellExt.ShellFolder",
                                    "{FBAC728A-9CB6-4e32-8602-BD8B1D48A0CB}",
                                        "{529EFCA1-C031-496E-8698-3D8DF5EA3021}",
                                        "{A06E4450-5021-4806-8D38-4C2A5391DA8B}",
                                         "TrioFox ShellFolder",
                                        InstallSettings.InstallPath + "\\TallanorShellProxy.dll");

            if (!String.IsNullOrEmpty(it.LastReason))
            {
                it.Success = false;
                return false;
            }




            // The identifier here must equal the first one passed to RegisterCOMModule for the
            // context menu handler, which ties the menu entry to that module. It is hooked both on
            // all file system objects and on directory backgrounds.
            it.LastReason = InstallUtils.RegisterShellExtension("AllFilesystemObjects", "ContextMenuHandlers", "Open with " + InstallSettings.ProductName, "{81695C6B-C2CA-492F-951D-5469840B2098}");
            if (!String.IsNullOrEmpty(it.LastReason))
            {
                it.Success = false;
                return false;
            }
            it.LastReason = InstallUtils.RegisterShellExtension("Directory\\Background", "ContextMenuHandlers", "Open with " + InstallSettings.ProductName, "{81695C6B-C2CA-492F-951D-5469840B2098}");
            if (!String.IsNullOrEmpty(it.LastReason))
            {
                it.Success = false;
                return false;
            }

            SetStatusProgress(sender, "Register Drag & Drop Handler", 17);

            // This module and the copy handler pass null for the second identifier, unlike the
            // first group.
            it.LastReason = InstallUtils.RegisterCOMModule("TallanorDDHandler.TallanorDDHandler",
                "{B46F8244-86E6-43CF-B8AB-8C3A89928A48}",
                    null,
                    "{68FAFC14-8EB8-4DA1-90EB-6B3D22010505}",
                    "TrioFox Drag & Drop Handler",
                   InstallSettings.InstallPath + "\\TallanorDDHandler.dll");


            if (!String.IsNullOrEmpty(it.LastReason))
            {
                it.Success = false;
                return false;
            }

            // The drag and drop handler is hooked on three keys in turn: Directory, Drive and
            // Folder.
            it.LastReason = InstallUtils.RegisterShellExtension("Directory", "DragDropHandlers", InstallSettings.ProductName + " Drag Drop Handler", "{B46F8244-86E6-43CF-B8AB-8C3A89928A48}");
            if (!String.IsNullOrEmpty(it.LastReason))
            {
                it.Success = false;
                return false;
            }
            it.LastReason = InstallUtils.RegisterShellExtension("Drive", "DragDropHandlers", InstallSettings.ProductName + " Drag Drop Handler", "{B46F8244-86E6-43CF-B8AB-8C3A89928A48}");
            if (!String.IsNullOrEmpty(it.LastReason))
            {
                it.Success = false;
                return false;
            }
            it.LastReason = InstallUtils.RegisterShellExtension("Folder", "DragDropHandlers", InstallSettings.ProductName + " Drag Drop Handler", "{B46F8244-86E6-43CF-B8AB-8C3A89928A48}");
            if (!String.IsNullOrEmpty(it.LastReason))
            {
                it.Success = false;
                return false;
            }

            SetStatusProgress(sender, "Register Copy Handler", 22);


            // The copy handler is hooked below under CopyHookHandlers on the same three keys as
            // the drag and drop handler.
            it.LastReason = InstallUtils.RegisterCOMModule("GlCopyHandler.CopyHandler",
                "{CAE41CE0-1855-4985-A332-7D83704A45B6}",
                    null,
                    "{AB065311-DD8D-4E6B-94DE-2C4B7DBE90F0}",
                    "TrioFox Copy Handler",
                    InstallSettings.InstallPath + "\\GlCopyHandler.dll");

            if (!String.IsNullOrEmpty(it.LastReason))
            {
                it.Success = false;
                return false;
            }

            it.LastReason = InstallUtils.RegisterShellExtension("Directory", "CopyHookHandlers", InstallSettings.ProductName + " Drag Drop Handler", "{CAE41CE0-1855-4985-A332-7D83704A45B6}");
            if (!String.IsNullOrEmpty(it.LastReason))
            {
                it.Success = false;
                return false;
            }
            it.LastReason = InstallUtils.RegisterShellExtension("Drive", "CopyHookHandlers", InstallSettings.ProductName + " Drag Drop Handler", "{CAE41CE0-1855-4985-A332-7D83704A45B6}");
            if (!String.IsNullOrEmpty(it.LastReason))
            {
                it.Success = false;
                return false;
            }
            it.LastReason = InstallUtils.RegisterShellExtension("Folder", "CopyHookHandlers", InstallSettings.ProductName + " Drag Drop Handler", "{CAE41CE0-1855-4985-A332-7D83704A45B6}");
            if (!String.IsNullOrEmpty(it.LastReason))
            {
                it.Success = false;
                return false;
            }


            SetStatusProgress(sender, "Register Icon Overlay Handler", 27);
            // Each overlay has its own DLL and identifiers; all four share the second identifier
            // and take their display name from ProductOverLayIconName plus a suffix.
            it.LastReason = InstallUtils.RegisterIconOverlay("OverlayIcon.GlOverlayIcon", "{3C3DC57A-7535-48AF-BB9E-C3576A4F34D0}", "{B5F6FBB5-0C94-45EF-B704-AD3E09CC4244}", "{3605DFF6-281A-4547-B481-AAEFD33B55E7}", InstallSettings.ProductOverLayIconName + " Icon Overlay", InstallSettings.InstallPath + "\\GlOverlayIcon.dll");
            if (!String.IsNullOrEmpty(it.LastReason))
            {
                it.Success = false;
                return false;
            }
            it.LastReason = InstallUtils.RegisterIconOverlay("CachedOverlayIcon.GlOverlayIcon", "{5D6774FF-191D-451E-8BF0-D60F3614BF07}", "{B5F6FBB5-0C94-45EF-B704-AD3E09CC4244}", "{1ECC7921-A6C3-4ADA-AC15-9660797EBE50}", InstallSettings.ProductOverLayIconName + " Icon Overlay Cached", InstallSettings.InstallPath + "\\GlOverlayIconC.dll");
            if (!String.IsNullOrEmpty(it.LastReason))
            {
                it.Success = false;
                return false;
            }
            it.LastReason = InstallUtils.RegisterIconOverlay("EmptyOverlayIcon.GlOverlayIcon", "{FDE70026-D2A5-4BA6-8CEE-40C97D9F2D3E}", "{B5F6FBB5-0C94-45EF-B704-AD3E09CC4244}", "{0173AFF3-9DC1-4B84-8E39-0013035A6A6E}", InstallSettings.ProductOverLayIconName + " Icon Overlay Empty", InstallSettings.InstallPath + "\\GlOverlayIconE.dll");
            if (!String.IsNullOrEmpty(it.LastReason))
            {
                it.Success = false;
                return false;
            }
            it.LastReason = InstallUtils.RegisterIconOverlay("UploadingIcon.GlOverlayIcon", "{959A18D3-9CC9-41e8-B76F-34ED9A89D4EA}", "{B5F6FBB5-0C94-45EF-B704-AD3E09CC4244}", "{28B4F8A7-5EB7-40e2-AAB3-9433AF4F7FDB}", InstallSettings.ProductOverLayIconName + " Icon Overlay Uploading", InstallSettings.InstallPath + "\\GlOverlayIconU.dll");
            if (!String.IsNullOrEmpty(it.LastReason))
            {
                it.Success = false;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reverses RegisterShellExtension with the same names, identifiers and DLL paths in the
        /// same order. It stops at the first non-empty reason, so a failure leaves the handlers
        /// after it still registered.
        /// </summary>
        private bool UnRegisterShellExtension(object sender, InstallTask it)
        {
            SetStatusProgress(sender, "UnRegister Windows Explorer Shell Extensions", 10);

            SetStatusProgress(sender, "UnRegister Context Menu Handler", 12);

            it.LastReason = InstallUtils.UnRegisterCOMModule("NextWosShellExt.ContextMenuHandler",
                "{81695C6B-C2CA-492F-951D-5469840B2098}",
                    "{529EFCA1-C031-496E-8698-3D8DF5EA3021}",
                    "{A06E4450-5021-4806-8D38-4C2A5391DA8B}",
                     "TrioFox Context Menu Handler",
                    InstallSettings.InstallPath + "\\TallanorShellProxy.dll");

            if (!String.IsNullOrEmpty(it.LastReason))
            {
                it.Success = false;
                return false;
            }



            it.LastReason = InstallUtils.UnRegisterCOMModule("NextWosShellExt.ShellFolder",
                                    "{FBAC728A-9CB6-4e32-8602-BD8B1D48A0CB}",
                                        "{529EFCA1-C031-496E-8698-3D8DF5EA3021}",
                                        "{A06E4450-5021-4806-8D38-4C2A5391DA8B}",
                                         "TrioFox ShellFolder",
                                        InstallSettings.InstallPath + "\\TallanorShellProxy.dll");

            if (!String.IsNullOrEmpty(it.LastReason))
            {
                it.Success = false;
                return false;
            }

            it.LastReason = InstallUtils.UnRegisterShellExtension("AllFilesystemObjects", "ContextMenuHandlers", "Open with " + InstallSettings.ProductName, "{81695C6B-C2CA-492F-951D-5469840B2098}");
            if (!String.IsNullOrEmpty(it.LastReason))
            {
                it.Success = false;
                return false;
            }
            it.LastReason = InstallUtils.UnRegisterShellExtension("Directory\\Background", "ContextMenuHandlers", "Open with " + InstallSettings.ProductName, "{81695C6B-C2CA-492F-951D-5469840B2098}");
            if (!String.IsNullOrEmpty(it.LastReason))
            {
                it.Success = false;
                return false;
            }

            SetStatusProgress(sender, "UnRegister Drag & Drop Handler", 17);

            it.LastReason = InstallUtils.UnRegisterCOMModule("TallanorDDHandler.TallanorDDHandler",
                "{B46F8244-86E6-43CF-B8AB-8C3A89928A48}",
                    null,
                    "{68FAFC14-8EB8-4DA1-90EB-6B3D22010505}",
                    "TrioFox Drag & Drop Handler",
                   InstallSettings.InstallPath + "\\TallanorDDHandler.dll");


            if (!String.IsNullOrEmpty(it.LastReason))
            {
                it.Success = false;
                return false;
            }

            it.LastReason = InstallUtils.UnRegisterShellExtension("Directory", "DragDropHandlers", InstallSettings.ProductName + " Drag Drop Handler", "{B46F8244-86E6-43CF-B8AB-8C3A89928A48}");
            if (!String.IsNullOrEmpty(it.LastReason))
            {
                it.Success = false;
                return false;
            }
            it.LastReason = InstallUtils.UnRegisterShellExtension("Drive", "DragDropHandlers", InstallSettings.ProductName + " Drag Drop Handler", "{B46F8244-86E6-43CF-B8AB-8C3A89928A48}");
            if (!String.IsNullOrEmpty(it.LastReason))
            {
                it.Success = false;
                return false;
            }
            it.LastReason = InstallUtils.UnRegisterShellExtension("Folder", "DragDropHandlers", InstallSettings.ProductName + " Drag Drop Handler", "{B46F8244-86E6-43CF-B8AB-8C3A89928A48}");
            if (!String.IsNullOrEmpty(it.LastReason))
            {
                it.Success = false;
                return false;
            }

            SetStatusProgress(sender, "UnRegister Copy Handler", 22);


            it.LastReason = InstallUtils.UnRegisterCOMModule("GlCopyHandler.CopyHandler",
                "{CAE41CE0-1855-4985-A332-7D83704A45B6}",
                    null,
                    "{AB065311-DD8D-4E6B-94DE-2C4B7DBE90F0}",
                    "TrioFox Copy Handler",
                   InstallSettings.InstallPath + "\\GlCopyHandler.dll");

            if (!String.IsNullOrEmpty(it.LastReason))
            {
                it.Success = false;
                return false;
            }


            it.LastReason = InstallUtils.UnRegisterShellExtension("Directory", "CopyHookHandlers", InstallSettings.ProductName + " Drag Drop Handler", "{CAE41CE0-1855-4985-A332-7D83704A45B6}");
            if (!String.IsNullOrEmpty(it.LastReason))
            {
                it.Success = false;
                return false;
            }
            it.LastReason = InstallUtils.UnRegisterShellExtension("Drive", "CopyHookHandlers", InstallSettings.ProductName + " Drag Drop Handler", "{CAE41CE0-1855-4985-A332-7D83704A45B6}");
            if (!String.IsNullOrEmpty(it.LastReason))
            {
                it.Success = false;
                return false;
            }
            it.LastReason = InstallUtils.UnRegisterShellExtension("Folder", "CopyHookHandlers", InstallSettings.ProductName + " Drag Drop Handler", "{CAE41CE0-1855-4985-A332-7D83704A45B6}");
            if (!String.IsNullOrEmpty(it.LastReason))
            {
                it.Success = false;
                return false;
            }

            SetStatusProgress(sender, "UnRegister Icon Overlay Handler", 27);
            it.LastReason = InstallUtils.UnRegisterIconOverlay("OverlayIcon.GlOverlayIcon", "{3C3DC57A-7535-48AF-BB9E-C3576A4F34D0}", "{B5F6FBB5-0C94-45EF-B704-AD3E09CC4244}", "{3605DFF6-281A-4547-B481-AAEFD33B55E7}", InstallSettings.ProductOverLayIconName + " Icon Overlay", InstallSettings.InstallPath + "\\GlOverlayIcon.dll");
            if (!String.IsNullOrEmpty(it.LastReason))
            {
                it.Success = false;
                return false;
            }
            it.LastReason = InstallUtils.UnRegisterIconOverlay("CachedOverlayIcon.GlOverlayIcon", "{5D6774FF-191D-451E-8BF0-D60F3614BF07}", "{B5F6FBB5-0C94-45EF-B704-AD3E09CC4244}", "{1ECC7921-A6C3-4ADA-AC15-9660797EBE50}", InstallSettings.ProductOverLayIconName + " Icon Overlay Cached", InstallSettings.InstallPath + "\\GlOverlayIconC.dll");
            if (!String.IsNullOrEmpty(it.LastReason))
            {
                it.Success = false;
                return false;
            }
            it.LastReason = InstallUtils.UnRegisterIconOverlay("EmptyOverlayIcon.GlOverlayIcon", "{FDE70026-D2A5-4BA6-8CEE-40C97D9F2D3E}", "{B5F6FBB5-0C94-45EF-B704-AD3E09CC4244}", "{0173AFF3-9DC1-4B84-8E39-0013035A6A6E}", InstallSettings.ProductOverLayIconName + " Icon Overlay Empty", InstallSettings.InstallPath + "\\GlOverlayIconE.dll");
            if (!String.IsNullOrEmpty(it.LastReason))
            {
                it.Success = false;
                return false;
            }
            it.LastReason = InstallUtils.UnRegisterIconOverlay("UploadingIcon.GlOverlayIcon", "{959A18D3-9CC9-41e8-B76F-34ED9A89D4EA}", "{B5F6FBB5-0C94-45EF-B704-AD3E09CC4244}", "{28B4F8A7-5EB7-40e2-AAB3-9433AF4F7FDB}", InstallSettings.ProductOverLayIconName + " Icon Overlay Uploading", InstallSettings.InstallPath + "\\GlOverlayIconU.dll");
            if (!String.IsNullOrEmpty(it.LastReason))
            {
                it.Success = false;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Copies the running installer into the install folder, where the UninstallString written
        /// by RegisterUninstallApp points with the -u switch. Done is set first, so a non-empty
        /// reason from either copy marks the task failed.
        /// </summary>
        private bool InstallSelf(object sender, InstallTask it)
        {
            it.Done = true;

            it.LastReason = InstallUtils.CopyFile(System.Reflection.Assembly.GetExecutingAssembly().Location, InstallSettings.InstallPath + "\\WCClientInstaller.exe", sender);
            // the package's settings, which buildpackage wrote beside the exe
            string configPath = App.AssemblyDirectory + "\\WCClientInstaller.exe.config";
            // The config copy runs only when the executable copy succeeded and the file exists; a
            // missing config is not an error.
            if (String.IsNullOrEmpty(it.LastReason) && File.Exists(configPath))
            {
                it.LastReason = InstallUtils.CopyFile(configPath, InstallSettings.InstallPath + "\\WCClientInstaller.exe.config", sender);
            }
            if (String.IsNullOrEmpty(it.LastReason))
            {
                it.Success = true;
                return true;
            }
            else
            {
                it.Success = false;
                return false;
            }

        }

        /// <summary>
        /// Undoes what Finalize set up for an uninstall. A client install unregisters its shell
        /// extensions and deletes its shortcuts and autostart entry, while a server agent install
        /// deletes only its management console shortcuts. A failure while unregistering stops the
        /// task before the registry cleanup below.
        /// </summary>
        private bool FinalizeUninstall(object sender, InstallTask it)
        {
            it.Done = true;

            if (!InstallSettings.ServerAgentInstallation)
            {
                // The reason is already in it.LastReason, set by UnRegisterShellExtension.
                if (!UnRegisterShellExtension(sender, it))
                {
                    return false;
                }

                SetStatusProgress(sender, "Delete short cuts", 32);
                DeleteShortCuts(sender, it);
            }
            else
            {
                DeleteSAShortCuts(sender, it);
            }

            //Unregister Uninstall reg values
            Trace.WriteLine("[wcinstaller]unregister installed program");
            SetStatusProgress(sender, "UnRegister the installed program", 70);
            // Removes the uninstall entry and the product's registry value; their results are not
            // read, and the task is marked successful after them.
            UnRegisterUninstallApp();
            InstallUtils.DeleteGladRegValue();

            it.Success = true;

            return true;
        }

        /// <summary>
        /// Completes a new install after the files are copied: records the database choice,
        /// installs the file system driver or enables the projected file system on ARM, registers
        /// shell extensions and shortcuts for a client install or shortcuts for a server agent
        /// install, patches branded files, writes the uninstall entry, prepares launch settings and
        /// deletes the temporary folder. Steps that return a reason stop the task; the shortcut,
        /// branding and launch steps report no failures.
        /// </summary>
        private bool Finalize(object sender, InstallTask it)
        {
            it.Done = true;
           
            SetStatusProgress(sender, "Register the installed program", 65);
            // FinalizeDBConfig returns null on both of its paths, so this check only acts if that
            // method starts returning reasons.
            it.LastReason = FinalizeDBConfig();
            if (!String.IsNullOrEmpty(it.LastReason))
            {
                it.Success = false;
                return false;
            }

            // On ARM no driver is installed and the projected file system feature is used instead;
            // the same IsARM split appears in StopWindowsClient, CreateShortCuts, PrepareForLaunch
            // and RemoveClient.
            if (!InstallSettings.IsARM)
            {
                SetStatusProgress(sender, "Install windows file system driver", 1);
                it.LastReason = InstallUtils.InstallGladrDriver();
                if (!String.IsNullOrEmpty(it.LastReason))
                {
                    it.Success = false;
                    return false;
                }
                // The bool results of these two starts are not checked, so a service that fails to
                // start does not fail the task.
                StartService("gladrmountsvc");

                StartService("gladr");
            }
            else
            {
                SetStatusProgress(sender, "Enable Windows Projected File System", 1);
                it.LastReason = EnableProjectedFileSystem();
                if (!String.IsNullOrEmpty(it.LastReason))
                {
                    it.Success = false;
                    return false;
                }
            }


            Trace.WriteLine("[wcinstaller]Driver installed:"+ InstallSettings.ServerAgentInstallation.ToString());
            if (!InstallSettings.ServerAgentInstallation)
            {
                // On failure RegisterShellExtension has already written LastReason and Success;
                // only the trace is added here.
                if (!RegisterShellExtension(sender, it))
                {
                    Trace.WriteLine("[wcinstaller][RegisterShellExtension]failed:" + it.LastReason);
                    return false;
                }

            Trace.WriteLine("[wcinstaller]create short cus");
                SetStatusProgress(sender, "Create short cuts", 32);
                CreateShortCuts(sender, it);

            Trace.WriteLine("[wcinstaller]branded the client");
                SetStatusProgress(sender, "Validate branding", 40);
                // Branding errors are traced and swallowed so they never fail the install.
                try
                {
                    PatchWCFiles(sender, it);
                }
                catch (Exception fe)
                {
                    Trace.WriteLine("[wcinstaller][excep]" + fe.Message + "," + fe.StackTrace);
                }
            }
            else
            {
            Trace.WriteLine("[wcinstaller]serveragent");
                SetStatusProgress(sender, "Create short cuts", 32);
                CreateSAShortCuts(sender, it);

                SetStatusProgress(sender, "Validate branding", 40);
                try
                {
                    PatchSAFiles(sender, it);
                }
                catch (Exception fe)
                {
                    Trace.WriteLine("[sainstaller][excep]" + fe.Message + "," + fe.StackTrace);
                }
            }


            SetStatusProgress(sender, "Register the installed program", 65);
            it.LastReason = FinalizeDBConfig();
            if (!String.IsNullOrEmpty(it.LastReason))
            {
                it.Success = false;
                return false;
            }

            Trace.WriteLine("[wcinstaller]register uninstall");
            SetStatusProgress(sender, "Register the installed program", 70);
            RegisterUninstallApp();

            Trace.WriteLine("[wcinstaller]prepare launch");
            SetStatusProgress(sender, "Prepare client for launch", 90);
            // Writes registry settings and starts services; none of its results are checked.
            PrepareForLaunch(sender);

            // The temporary folder holds the extracted packages and is removed only here at the
            // end, so a failure earlier in this task leaves it in place.
            InstallUtils.DeleteFolderRecur(sender, InstallSettings.InstallTempRoot);
            return true;
        }

        /// <summary>
        /// Enables the Windows optional feature Client-ProjFS online and without a restart, by
        /// running Enable-WindowsOptionalFeature in a new PowerShell runspace. Returns null on
        /// success or the exception message, matching the null-or-reason convention of the
        /// InstallUtils calls.
        /// </summary>
        private string EnableProjectedFileSystem()
        {
            try
            {
                Trace.WriteLine("[wcinstaller][EnableProjectedFileSystem]");
                using (PowerShell.Create())
                using (Runspace runspace = RunspaceFactory.CreateRunspace())
                {
                    runspace.Open();
                    Pipeline pipeline = runspace.CreatePipeline();
                    Command command = new Command("Enable-WindowsOptionalFeature");
                    // Switch parameters such as -Online and -NoRestart are added with only a name;
                    // -FeatureName carries a value.
                    command.Parameters.Add("-Online");
                    command.Parameters.Add("-FeatureName", "Client-ProjFS");
                    command.Parameters.Add("-NoRestart");
                    pipeline.Commands.Add(command);
                    pipeline.Invoke();
                }
                return null;
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        /// <summary>
        /// Passes each branded client file to InstallUtils.PatchFileWithId with its own numeric
        /// identifier and moves the bar from 45 to 65 along the way. Results are not checked.
        /// Exceptions propagate to the caller: Finalize catches and traces them, while in
        /// FinalizeUpgrade they reach HandleTask and fail the task.
        /// </summary>
        private void PatchWCFiles(object sender, InstallTask it)
        {
            Trace.WriteLine("[wcinstaller][patch]clinet");
            InstallUtils.PatchFileWithId(301, InstallSettings.InstallPath + "\\CoDesktopClient.exe");

            SetStatusProgress(sender, "Validate branding", 45);
            Trace.WriteLine("[wcinstaller][patch]mmc");
            InstallUtils.PatchFileWithId(302, InstallSettings.InstallPath + "\\GTaskMMC.exe");

            SetStatusProgress(sender, "Validate branding", 50);
            Trace.WriteLine("[wcinstaller][patch]file mon");
            InstallUtils.PatchFileWithId(303, InstallSettings.InstallPath + "\\GladFileMonSvc.exe");

            SetStatusProgress(sender, "Validate branding", 55);
            Trace.WriteLine("[wcinstaller][patch]outlook 32");
            InstallUtils.PatchFileWithId(305, InstallSettings.InstallPath + "\\EmailToCloudStorageSetup_x86.msi");

            SetStatusProgress(sender, "Validate branding", 60);
            Trace.WriteLine("[wcinstaller][patch]outlook 64");
            InstallUtils.PatchFileWithId(306, InstallSettings.InstallPath + "\\EmailToCloudStorageSetup_x64.msi");

            Trace.WriteLine("[wcinstaller][patch]clientshell");
            InstallUtils.PatchFileWithId(307, InstallSettings.InstallPath + "\\ClientShell.exe");

            Trace.WriteLine("[wcinstaller][patch]DesktopAgent");
            InstallUtils.PatchFileWithId(308, InstallSettings.InstallPath + "\\DesktopAgent.exe");

            Trace.WriteLine("[wcinstaller][patch]GladServerAgentService");
            InstallUtils.PatchFileWithId(309, InstallSettings.InstallPath + "\\GladServerAgentService.exe");

            Trace.WriteLine("[wcinstaller][patch]brand icon");
            InstallUtils.PatchFileWithId(310, InstallSettings.InstallPath + "\\brand.ico");

            SetStatusProgress(sender, "Validate branding", 65);
        }
        /// <summary>
        /// Server agent counterpart of PatchWCFiles: it patches the group service instead of the
        /// client executables and shares the management console, monitor service and mail setup
        /// files with the same identifiers.
        /// </summary>
        private void PatchSAFiles(object sender, InstallTask it)
        {
            Trace.WriteLine("[wcinstaller][patch]access svc");
            InstallUtils.PatchFileWithId(304, InstallSettings.InstallPath + "\\GladGroupSvc.exe");

            SetStatusProgress(sender, "Validate branding", 45);
            Trace.WriteLine("[wcinstaller][patch]mmc");
            InstallUtils.PatchFileWithId(302, InstallSettings.InstallPath + "\\GTaskMMC.exe");

            SetStatusProgress(sender, "Validate branding", 50);
            Trace.WriteLine("[wcinstaller][patch]file mon");
            InstallUtils.PatchFileWithId(303, InstallSettings.InstallPath + "\\GladFileMonSvc.exe");

            SetStatusProgress(sender, "Validate branding", 55);
            Trace.WriteLine("[wcinstaller][patch]outlook 32");
            InstallUtils.PatchFileWithId(305, InstallSettings.InstallPath + "\\EmailToCloudStorageSetup_x86.msi");

            SetStatusProgress(sender, "Validate branding", 60);
            Trace.WriteLine("[wcinstaller][patch]outlook 64");
            InstallUtils.PatchFileWithId(306, InstallSettings.InstallPath + "\\EmailToCloudStorageSetup_x64.msi");

            SetStatusProgress(sender, "Validate branding", 65);
        }
        /// <summary>
        /// Writes the product's registry settings and the main color as a branding value, then
        /// starts the file monitoring service on non-ARM machines and, for a server agent install,
        /// registers the cloud access service, adds its service dependency and starts it. None of
        /// these calls' results are checked.
        /// </summary>
        private void PrepareForLaunch(object sender)
        {
            InstallUtils.AddGladRegValue("Branding", "default");

            InstallUtils.AddGladRegValue("BrCBSMode", 1);

            InstallUtils.AddGladRegValue("BrLib", InstallSettings.BrLib);

            InstallUtils.AddGladRegValue("MuiLib", InstallSettings.MuiLib);

            InstallUtils.AddGladRegValue("Product", InstallSettings.ProductName);

            InstallUtils.AddGladRegValue("MsiPath", InstallSettings.InstallerName);

            InstallUtils.AddGladBrandingRegValue(IDBR_MAIN_COLOR, InstallSettings.MainColor);
            
            if (!InstallSettings.IsARM)
            {
                InstallUtils.InstallAndStart("GladFileMonSvc", InstallSettings.ProductName + "  File Monitoring Service", InstallSettings.InstallPath + "\\GladFileMonSvc.exe");
            }

            // Registration comes before adding the dependency and starting, since the later calls
            // act on the registered service.
            if (InstallSettings.ServerAgentInstallation)
            {
                InstallUtils.RegisterCloudAccessService();
                InstallUtils.AddServiceDependency();
                InstallUtils.StartCloudAccessService(sender);
            }

        }

        /// <summary>
        /// Creates the product folder under the all-users Start menu programs folder with a
        /// shortcut to the client shell in it, then adds the autostart entry. On ARM the shortcut
        /// targets WindowsClientShellBinPath instead of ClientShellBinPath.
        /// </summary>
        private void CreateShortCuts(object sender, InstallTask it)
        {
            string commDir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonPrograms);
            string path = commDir;
            path += "\\";

            path += InstallSettings.ProductName;

            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            // Example: with ProductName "P" and InstallProductName "Q" the link is written to the
            // CommonPrograms folder under P\Q.lnk, the same path DeleteShortCuts removes.
            path = path + "\\" + InstallSettings.InstallProductName + ".lnk";
            if (InstallSettings.IsARM)
            {
                InstallUtils.CreateAppLinkEx(InstallSettings.WindowsClientShellBinPath, path, InstallSettings.ProductName, "");
            }
            else
            {
                InstallUtils.CreateAppLinkEx(InstallSettings.ClientShellBinPath, path, InstallSettings.ProductName, "");
            }

            path = commDir;
            path += "\\";

            path += InstallSettings.ProductName;

            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            path = path + "\\" + InstallSettings.InstallProductName + " Management Console.lnk";


            path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonDesktopDirectory);
            path = path + "\\" + InstallSettings.InstallProductName + ".lnk";

            // DeleteShortCuts removes this entry again through DeleteAutoStart.
            InstallUtils.AddToAutoStart();
        }
        /// <summary>
        /// Deletes the Start menu and desktop shortcuts and the autostart entry. Each deletion has
        /// its own try block so one failure does not skip the next, and File.Delete does not throw
        /// for a file that is already missing.
        /// </summary>
        private void DeleteShortCuts(object sender, InstallTask it)
        {

            string basePath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonPrograms);
            try
            {
                File.Delete(basePath + "\\" + InstallSettings.ProductName + "\\" + InstallSettings.InstallProductName + ".lnk");
            }
            catch (Exception e)
            {
            }
            try
            {
                basePath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonDesktopDirectory);
                File.Delete(basePath + "\\" + InstallSettings.InstallProductName + ".lnk");
            }
            catch (Exception e)
            {
            }

            InstallUtils.DeleteAutoStart();
        }

        /// <summary>
        /// Server agent shortcuts: one in the product's Start menu folder and one on the all-users
        /// desktop, both opening SAMMCPath with the /server argument. DeleteSAShortCuts removes the
        /// same two paths.
        /// </summary>
        private void CreateSAShortCuts(object sender, InstallTask it)
        {
            string commDir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonPrograms);
            string path = commDir;
            path += "\\";

            path += InstallSettings.ProductName;

            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            path = path + "\\" + InstallSettings.InstallProductName + " Management Console.lnk";
            InstallUtils.CreateAppLinkEx(InstallSettings.SAMMCPath, path, InstallSettings.ProductName, "/server");


            path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonDesktopDirectory);
            path = path + "\\" + InstallSettings.InstallProductName + " Management Console.lnk";
            InstallUtils.CreateAppLinkEx(InstallSettings.SAMMCPath, path, InstallSettings.ProductName, "/server");

        }
        /// <summary>
        /// Mirror of CreateSAShortCuts; errors are swallowed for each file on its own.
        /// </summary>
        private void DeleteSAShortCuts(object sender, InstallTask it)
        {

            string basePath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonPrograms);
            try
            {
                File.Delete(basePath + "\\" + InstallSettings.ProductName + "\\" + InstallSettings.InstallProductName + " Management Console.lnk");
            }
            catch (Exception e)
            {
            }
            try
            {
                basePath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonDesktopDirectory);
                File.Delete(basePath + "\\" + InstallSettings.InstallProductName + " Management Console.lnk");
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// Stops a running client. On ARM it only kills matching processes. Otherwise it runs the
        /// client binary, or the client shell if that cannot be started, with /exit, waits for it
        /// and then kills any client processes still left; the task fails only when neither command
        /// could be started.
        /// </summary>
        private bool StopWindowsClient(object sender, InstallTask it)
        {
            it.Done = true;
            SetStatusProgress(sender, "Stop Windows Client", 1);

            StringBuilder sbCmdOut = new StringBuilder();
            Process process = null;

            if (InstallSettings.IsARM)
            {
                EnureProcessClose();
                it.Done = true;
                it.Success = true;
                it.LastReason = "";
                return true;
            }

            // RunCmdWithOutput signals a failed start with null, which triggers the fallback to
            // the client shell.
            process = InstallUtils.RunCmdWithOutput(InstallSettings.ClientBinPath, "/exit", sbCmdOut);
            if (process == null)
            {
                process = InstallUtils.RunCmdWithOutput(InstallSettings.ClientShellBinPath, "/exit", sbCmdOut);
            }
            if (process == null)
            {
                it.Done = true;
                it.Success = false;
                it.LastReason = "failed to invoke command: stop client";
                return false;
            }

            // Up to 100 waits of 20,000 ms each, about 33 minutes in total, reporting i as
            // progress after each timed-out wait. The loop ends as soon as the process exits;
            // after the last wait the method moves on even if it is still running.
            int miInterval = 20000;
            for (int i = 0; i < 100; i++)
            {
                if (process.WaitForExit(miInterval))
                {
                    break;
                }

                (sender as BackgroundWorker).ReportProgress(i);

            }

            process.CancelOutputRead();


            // Kills whatever client processes remain, whether or not /exit worked.
            EnureProcessClose();

            it.Done = true;
            it.Success = true;
            it.LastReason = "";
            return true;
        }

        /// <summary>
        /// Kills every process whose lowercased name contains any of the listed fragments; the
        /// match is on substrings, so any process whose name merely contains a fragment is killed
        /// too. Errors for one process, such as one that already exited or cannot be opened, are
        /// swallowed so the loop goes on.
        /// </summary>
        void EnureProcessClose()
        {
            {
                foreach (Process thisProcess in Process.GetProcesses())
                {
                    try
                    {
                        if (
                            thisProcess.ProcessName.ToLower().Contains("clientshell") ||
                            thisProcess.ProcessName.ToLower().Contains("codesktopclient") ||
                            thisProcess.ProcessName.ToLower().Contains("windowsclientshell") ||
                            thisProcess.ProcessName.ToLower().Contains("desktopagent")

                            )
                        {
                            thisProcess.Kill();
                        }
                    }
                    catch (Exception e)
                    {

                    }
                }
            }
        }
        /// <summary>
        /// Upgrade counterpart of PrepareClientFiles: writes and unpacks only the base package into
        /// InstallTempRoot and records no file counts.
        /// </summary>
        private bool PrepareUpgradeClientFiles(object sender, InstallTask it)
        {
            Assembly myAssembly = Assembly.GetExecutingAssembly();

            SetStatusProgress(sender, "Discover base package", 10);
            using (Stream stream = myAssembly.GetManifestResourceStream("WCClientInstaller.package.WindowsPkg.zip"))
            {
                using (FileStream fileStream = File.Create(InstallSettings.BasePackagePath))
                {
                    stream.CopyTo(fileStream);
                    fileStream.Close();
                }
            }


            it.Done = true;

            it.LastReason = InstallUtils.UnzipFile(InstallSettings.BasePackagePath, InstallSettings.InstallTempRoot, sender);
            if (!String.IsNullOrEmpty(it.LastReason))
            {
                it.Success = false;
                return false;
            }


            it.Success = true;

            return true;
        }

        /// <summary>
        /// Upgrade counterpart of InstallClient: copies only the unpacked base package into the
        /// install folder, with no downloads.
        /// </summary>
        private bool UpgradeClient(object sender, InstallTask it)
        {
            try
            {
                if (!Directory.Exists(InstallSettings.InstallPath))
                {
                    Directory.CreateDirectory(InstallSettings.InstallPath);
                }
            }
            catch (Exception e)
            {
                it.LastReason = e.Message;
                it.Success = false;
                return false;
            }

            it.Done = true;

            SetStatusProgress(sender, "install base package", 10);

            it.LastReason = InstallUtils.CopyFolder(sender, InstallSettings.UnzippedBasePackagePath, InstallSettings.InstallPath);
            if (!String.IsNullOrEmpty(it.LastReason))
            {
                it.Success = false;
                return false;
            }

            it.Success = true;

            return true;
        }

        /// <summary>
        /// Runs GladSetup.exe from the install folder with no arguments and waits up to 100 ×
        /// 20,000 ms for it. Success depends only on the process having started; its exit code is
        /// not read.
        /// </summary>
        private bool RunUpgradeSetup(object sender, InstallTask it)
        {
            it.Done = true;

            SetStatusProgress(sender, "Configure Client Package", 1);

            StringBuilder sbCmdOut = new StringBuilder();
            Process process = null;

            process = InstallUtils.RunCmdWithOutput(InstallSettings.InstallPath + "\\GladSetup.exe", "", sbCmdOut);
            if (process == null)
            {
                it.Done = true;
                it.Success = false;
                it.LastReason = "failed to invoke command: glad setup";
                return false;
            }

            int miInterval = 20000;
            for (int i = 0; i < 100; i++)
            {
                if (process.WaitForExit(miInterval))
                {
                    break;
                }

                (sender as BackgroundWorker).ReportProgress(i);

            }

            process.CancelOutputRead();


            it.Done = true;
            it.Success = true;
            it.LastReason = "";
            return true;
        }

        /// <summary>
        /// Rebrands the installed files for a client or server agent install, updates the version
        /// and install date in the uninstall entry and removes the temporary folder.
        /// </summary>
        private bool FinalizeUpgrade(object sender, InstallTask it)
        {

            if (!InstallSettings.ServerAgentInstallation)
            {
                SetStatusProgress(sender, "Validate branding", 40);
                PatchWCFiles(sender, it);
            }
            else
            {
                SetStatusProgress(sender, "Validate branding", 40);
                PatchSAFiles(sender, it);
            }

            DateTime dtInstall = DateTime.Now;
            // Same yyyyMMdd format as RegisterUninstallApp.
            string strInstallDate = String.Format("{0:0000}{1:00}{2:00}", dtInstall.Year, dtInstall.Month, dtInstall.Day);
            // Only the version values and date are rewritten; the other uninstall values from
            // RegisterUninstallApp are left as they are.
            InstallUtils.AddUninstallRegVaue("DisplayVersion", InstallSettings.PackageVersion);
            InstallUtils.AddUninstallRegVaue("Version", InstallSettings.PackageVersion);
            InstallUtils.AddUninstallRegVaue("InstallDate", strInstallDate);

            InstallUtils.DeleteFolderRecur(sender, InstallSettings.InstallTempRoot);

            it.Success = true;
            return true;

        }

        /// <summary>
        /// Sets up a PostgreSQL server when InstallSettings.DBType is 1; any other value succeeds
        /// at once without work. The chain is download, unpack and move into place, initdb,
        /// register and start the service, then set the user's password; the first failing stage
        /// ends the task with its reason already recorded.
        /// </summary>
        private bool ConfigDataBase(object sender, InstallTask it)
        {
            if (InstallSettings.DBType != 1)
            {
                it.Success = true;
                return true;
            }

            SetStatusProgress(sender, "Download PostgreSQL Package", 10);
            Trace.WriteLine("[wcinstaller][ConfigDB]Download");
            if (!DownloadPostgreSQL(sender, it))
            {
                return false;
            }

            Trace.WriteLine("[wcinstaller][ConfigDB]Install post");

            SetStatusProgress(sender, "Install PostgreSQL Package", 50);
            if (!InstallPostgreSQL(sender, it))
            {
                return false;
            }

            Trace.WriteLine("[wcinstaller][ConfigDB]config");
            SetStatusProgress(sender, "Configure and Start PostgreSQL Service", 90);
            if (!ConfigAndStartPostgreSQL(sender, it))
            {
                Trace.WriteLine("[wcinstaller][ConfigDB]configure failed");
                return false;
            }
            Trace.WriteLine("[wcinstaller][ConfigDB]configure done");

            return true;
        }

        /// <summary>
        /// Records the database choice in the product registry. A DBType of 0 selects SQLite; every
        /// other value selects PostgreSQL and stores port, user name and password joined by
        /// newlines, encrypted by InstallUtils.EncryptString. Returns null on both paths.
        /// </summary>
        private string FinalizeDBConfig()
        {
            if (InstallSettings.DBType == 0)
            {
                InstallUtils.AddGladRegValue("clientdatabase", "sqlite");
                return null;
            }


            // Example: port 5432, user "u" and password "p" give "5432\nu\np" before encryption.
            string strValue = InstallSettings.DBPort + "\n" + InstallSettings.DBUserName + "\n" + InstallSettings.DBPassword;

            InstallUtils.AddGladRegValue("clientdatabase", "postgresql");
            InstallUtils.AddGladRegValue("databasecfg", InstallUtils.EncryptString(strValue, "ENCRYPTION-KEY-PLACEHOLDER"));

            return null;

        }

        /// <summary>
        /// Creates the database cluster with initdb.exe in PostgreInstallDataPath, using
        /// scram-sha-256 authentication and UTF-8 encoding. The password is written to a temporary
        /// file and passed with --pwfile, so it does not appear on the command line; that file is
        /// deleted on both return paths.
        /// </summary>
        private bool InitializePostgreSQL(object sender, InstallTask it)
        {
            string strPwFile = Path.GetTempFileName();
            File.WriteAllText(strPwFile, InstallSettings.DBPassword);
            // Placeholder order differs from argument order: {0} is the user name, {1} the data
            // folder and {2} the password file.
            string strCmdText = String.Format("--username={0} --auth=scram-sha-256 --pwfile=\"{2}\" -E utf8  -D \"{1}\"", InstallSettings.DBUserName, InstallSettings.PostgreInstallDataPath, strPwFile);

            StringBuilder sbCmdOut = new StringBuilder();
            Process process = InstallUtils.RunCmdWithOutput(InstallSettings.PostgreInstallBinPath + "\\initdb.exe", strCmdText, sbCmdOut);
            if (process == null)
            {
                File.Delete(strPwFile);
                it.Done = true;
                it.Success = false;
                it.LastReason = "failed to invoke command: install postgres";
                return false;
            }

            try
            {
                // Pauses two seconds before the wait loop starts.
                System.Threading.Thread.Sleep(2000);
            }
            catch (Exception e)
            {
            }

            // Waits up to 100 × 2,000 ms, about 200 seconds, after that pause. The exit code is
            // not read, so this stage succeeds once initdb has started.
            int miInterval = 2000;
            for (int i = 0; i < 100; i++)
            {
                if (process.WaitForExit(miInterval))
                {
                    break;
                }

                (sender as BackgroundWorker).ReportProgress(i);

            }

            process.CancelOutputRead();
            File.Delete(strPwFile);

            it.Done = true;
            it.Success = true;
            it.LastReason = "";
            return true;
        }

        /// <summary>
        /// Registers the data folder as a Windows service with pg_ctl register, running as
        /// LocalSystem, with -w and the server options "-F -p" plus the port, then starts it
        /// through StartService. Example: port 5432 gives -o "-F -p 5432".
        /// </summary>
        private bool RegisterPostgreSQLSvc(object sender, InstallTask it)
        {

            string strCmdText = String.Format("register -N \"{0}\" -U \"LocalSystem\" -D \"{1}\" -w  -o \"-F -p {2}\"", InstallSettings.PostgreSvcName, InstallSettings.PostgreInstallDataPath, InstallSettings.DBPort);

            StringBuilder sbCmdOut = new StringBuilder();
            Process process = InstallUtils.RunCmdWithOutput(InstallSettings.PostgreInstallBinPath + "\\pg_ctl.exe", strCmdText, sbCmdOut);
            if (process == null)
            {
                it.Done = true;
                it.Success = false;
                it.LastReason = "failed to invoke command: register postgres";
                return false;
            }

            int miInterval = 20000;
            for (int i = 0; i < 100; i++)
            {
                if (process.WaitForExit(miInterval))
                {
                    break;
                }

                (sender as BackgroundWorker).ReportProgress(i);

            }

            process.CancelOutputRead();


            try
            {
                // Overwrites the current task's TaskPara1 with the service name, because
                // StartService(object, InstallTask) reads the name from there.
                it.TaskPara1 = InstallSettings.PostgreSvcName;
                return StartService(sender, it);
            }
            catch (Exception e)
            {
                it.LastReason = e.Message;
            }

            return false;
        }

        /// <summary>
        /// Runs a text query on an open connection and returns the first table filled by
        /// NpgsqlDataAdapter. A command that produces no result set leaves the DataSet without
        /// tables, and Tables[0] then throws.
        /// </summary>
        public DataTable GetData(NpgsqlConnection _connection, string commandText)
        {

            using (NpgsqlCommand command = _connection.CreateCommand())
            {
                command.CommandType = System.Data.CommandType.Text;
                command.CommandText = commandText;

                using (DataSet dset = new DataSet())
                {
                    using (NpgsqlDataAdapter adapter = new NpgsqlDataAdapter())
                    {
                        adapter.SelectCommand = command;
                        adapter.SelectCommand.Connection = _connection;
                        adapter.Fill(dset);
                        return dset.Tables[0];
                    }
                }
            }
        }

        /// <summary>
        /// Connects to the postgres database on localhost as the configured user and sets that
        /// user's password with ALTER USER. Succeeds only if the service started by
        /// RegisterPostgreSQLSvc accepts the connection.
        /// </summary>
        private bool ConfigPostgreSQLInstance(object sender, InstallTask it)
        {
            string strCmdText = String.Format("Host=localhost;Port={0};Username={1};Database=postgres;", InstallSettings.DBPort, InstallSettings.DBUserName);

            // The user name is double-quoted with inner double quotes doubled, and the password
            // single-quoted with inner single quotes doubled; null becomes empty. Example: a
            // password ab'c is sent as 'ab''c'.
            string strCommandText2 = String.Format("ALTER USER \"{0}\" WITH PASSWORD '{1}'", (InstallSettings.DBUserName ?? "").Replace("\"", "\"\""), (InstallSettings.DBPassword ?? "").Replace("'", "''"));

            try
            {
                // The password goes in through the builder's Password property, so characters such
                // as ';' in it are escaped by the builder instead of splitting the connection
                // string.
                NpgsqlConnection conn = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(strCmdText) { Password = InstallSettings.DBPassword }.ConnectionString);
                conn.Open();

                // using (conn) disposes the connection after the command, also when
                // ExecuteNonQuery throws.
                using (NpgsqlCommand command = new NpgsqlCommand(strCommandText2))

                using (conn)
                {
                    command.Connection = conn;
                    command.ExecuteNonQuery();
                }

                it.Success = true;

                return true;
            }
            catch (Exception e)
            {
                it.LastReason = e.Message;
            }

            return false;
        }

        /// <summary>
        /// Runs the three stages in order: initdb must create the cluster before pg_ctl can
        /// register it, and the service must be running before the password can be set over a
        /// connection.
        /// </summary>
        private bool ConfigAndStartPostgreSQL(object sender, InstallTask it)
        {
            if (!InitializePostgreSQL(sender, it))
            {
                return false;
            }

            if (!RegisterPostgreSQLSvc(sender, it))
            {
                return false;
            }

            return ConfigPostgreSQLInstance(sender, it);
        }

        /// <summary>
        /// Downloads the PostgreSQL package to InstallSettings.PackagePath; the reason returned by
        /// DownloadFile becomes LastReason.
        /// </summary>
        private bool DownloadPostgreSQL(object sender, InstallTask it)
        {
            it.Done = true;

            Trace.WriteLine("[wcinstaller][ConfigDB]DownloadPostgreSQL:"+InstallSettings.PackagePath);
            it.LastReason = InstallUtils.DownloadFile(InstallSettings.PostgreSQLDownloadUrl, InstallSettings.PackagePath, sender);
            if (String.IsNullOrEmpty(it.LastReason))
            {
                it.Success = true;
                return true;
            }
            else
            {
                it.Success = false;
                return false;
            }
        }

        /// <summary>
        /// Unzips the downloaded package into a cleared UnzippedPackagePath, moves any existing
        /// PostgreInstallPath aside, and then moves the unpacked folder into PostgreInstallPath.
        /// Errors while clearing the unzip folder are ignored; errors in either move fail the task.
        /// Directory.Move works only within one volume, so both folders must lie on the same drive.
        /// </summary>
        private bool InstallPostgreSQL(object sender, InstallTask it)
        {
            Trace.WriteLine("[wcinstaller][ConfigDB]InstallPostgreSQL:" + InstallSettings.UnzippedPackagePath);

            try
            {

                if (Directory.Exists(InstallSettings.UnzippedPackagePath))
                {
                    Directory.Delete(InstallSettings.UnzippedPackagePath, true);
                }
            }
            catch (Exception e)
            {
            }
            it.Done = true;

            // Unpacks into a folder that was just removed, so no files from an earlier attempt are
            // mixed in unless the delete failed.
            it.LastReason = InstallUtils.UnzipFile(InstallSettings.PackagePath, InstallSettings.UnzippedPackagePath, sender);
            if (!String.IsNullOrEmpty(it.LastReason))
            {
                Trace.WriteLine("[wcinstaller][ConfigDB]InstallPostgreSQL, unzip failed:" + it.LastReason);
                it.Success = false;
                return false;
            }
            try
            {
                if (Directory.Exists(InstallSettings.PostgreInstallPath))
                {
                    Trace.WriteLine("[wcinstaller][ConfigDB]InstallPostgreSQL, postgres folder exists:" + InstallSettings.PostgreInstallPath);
                    // Appending "_" and the current tick count gives each earlier install a
                    // distinct name, so repeated installs do not collide.
                    Directory.Move(InstallSettings.PostgreInstallPath, InstallSettings.PostgreInstallPath + "_" + DateTime.Now.Ticks);
                }
                else
                {
                    Trace.WriteLine("[wcinstaller][ConfigDB]InstallPostgreSQL, postgres folder not exists:" + InstallSettings.PostgreInstallPath);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("[wcinstaller][ConfigDB]InstallPostgreSQL, postgres folder exists:" + InstallSettings.PostgreInstallPath +","+e.ToString());
                it.LastReason = e.Message;
                it.Success = false;
                return false;
            }

            try
            {
                Trace.WriteLine("[wcinstaller][ConfigDB]InstallPostgreSQL, move to final" + InstallSettings.UnzippedPackagePath + "==>" + InstallSettings.PostgreInstallPath);
                Directory.Move(InstallSettings.UnzippedPackagePath, InstallSettings.PostgreInstallPath);
                it.Success = true;

                return true;
            }
            catch (Exception e)
            {
                Trace.WriteLine("[wcinstaller][ConfigDB]InstallPostgreSQL, move to final" + InstallSettings.UnzippedPackagePath + "==>" + InstallSettings.PostgreInstallPath+"," + e.ToString());
                it.LastReason = e.Message;
                it.Success = false;
                return false;
            }
        }

        /// <summary>
        /// Writes the Add/Remove Programs values: icon, name, version, date, location, publisher,
        /// NoModify and NoRepair set to 1, and an UninstallString that runs the copy of the
        /// installer placed by InstallSelf with -u.
        /// </summary>
        void RegisterUninstallApp()
        {
            DateTime dtInstall = DateTime.Now;
            // Builds a yyyyMMdd string with zero padding; a month of 3 and day of 7 become "03"
            // and "07", giving eight digits in all.
            string strInstallDate = String.Format("{0:0000}{1:00}{2:00}", dtInstall.Year, dtInstall.Month, dtInstall.Day);

            InstallUtils.AddUninstallRegVaue("DisplayIcon", InstallSettings.ProductIcon);

            InstallUtils.AddUninstallRegVaue("DisplayName", InstallSettings.ProductName);

            InstallUtils.AddUninstallRegVaue("DisplayVersion", InstallSettings.PackageVersion);

            InstallUtils.AddUninstallRegVaue("InstallDate", strInstallDate);

            InstallUtils.AddUninstallRegVaue("InstallLocation", InstallSettings.InstallPath);

            InstallUtils.AddUninstallRegVaue("NoModify", 1);
            InstallUtils.AddUninstallRegVaue("NoRepair", 1);

            InstallUtils.AddUninstallRegVaue("Publisher", InstallSettings.Publisher);

            InstallUtils.AddUninstallRegVaue("Version", InstallSettings.PackageVersion);

            // Example: with InstallPath C:\P the value becomes "C:\P\WCClientInstaller.exe" -u,
            // the path quoted so spaces in it do not split the command.
            string strUninstString = "\"";
            strUninstString += InstallSettings.InstallPath;
            strUninstString += "\\WCClientInstaller.exe\" -u";
            InstallUtils.AddUninstallRegVaue("UninstallString", strUninstString);
        }

        void UnRegisterUninstallApp()
        {
           InstallUtils.DeleteUninstallRegVaue();
        }

        /// <summary>
        /// Starts a service by name for Finalize and returns whether it reached Running. An already
        /// running service counts as success. After Start it polls up to 100 times, each wait up to
        /// 1,000 ms, so about 100 seconds at most; the timeout from WaitForStatus is swallowed and
        /// the status checked directly. Any other exception, such as an unknown service name, is
        /// traced and yields false.
        /// </summary>
        private bool StartService(string SvcName)
        {
            ServiceController service = new ServiceController(SvcName);
            Trace.WriteLine("[wcinstaller]install drv, start svc:" + SvcName);
            try
            {
                if (service.Status == ServiceControllerStatus.Running)
                {
                    Trace.WriteLine("[wcinstaller]install drv, running:" + SvcName);
                    return true;

                }

                TimeSpan timeout = TimeSpan.FromMilliseconds(1000);
                service.Start();

                for (int i = 0; i < 100; i++)
                {
                    try
                    {
                        service.WaitForStatus(ServiceControllerStatus.Running, timeout);
                    }
                    catch (Exception e1)
                    {

                    }
                    if (service.Status == ServiceControllerStatus.Running)
                    {
                        Trace.WriteLine("[wcinstaller]install drv, running-1:" + SvcName);
                        return true;
                    }
                }


                if (service.Status == ServiceControllerStatus.Running)
                {
                    Trace.WriteLine("[wcinstaller]install drv, running-2:" + SvcName);
                    return true;
                }

            }
            catch (Exception e)
            {
                Trace.WriteLine("[wcinstaller]install drv, excep:" + SvcName + "," + e.Message);
            }

            return false;
        }

        /// <summary>
        /// Uninstalls the file system driver on non-ARM machines, ignoring its result, then deletes
        /// the install folder; a non-empty reason from DeleteFolderRecur or an exception fails the
        /// task with that message.
        /// </summary>
        bool RemoveClient(object sender, InstallTask it)
        {
            if (!InstallSettings.IsARM)
            {
                SetStatusProgress(sender, "Uninstall windows file system driver", 1);
                InstallUtils.UnInstallGladrDriver();
            }

            try
            {
                string strMsg = InstallUtils.DeleteFolderRecur(sender, InstallSettings.InstallPath);
                if (String.IsNullOrEmpty(strMsg))
                {
                    it.Done = true;
                    it.Success = true;
                    return true;
                }
                else
                {
                    it.Done = true;
                    it.Success = false;
                    it.LastReason = strMsg;
                }
            }
            catch (Exception e)
            {
                it.Done = true;
                it.Success = false;
                it.LastReason = e.Message;
            }


            return false;
        }

        /// <summary>
        /// Removes the service named in TaskPara1 through InstallUtils.Uninstall; success means
        /// only that no exception was thrown.
        /// </summary>
        bool DeleteService(object sender, InstallTask it)
        {
            try
            {
                InstallUtils.Uninstall(it.TaskPara1);

                it.Done = true;
                it.Success = true;
                return true;
            }
            catch (Exception e)
            {

                it.Done = true;
                it.Success = false;
                it.LastReason = e.Message;

            }

            return false;
        }
        /// <summary>
        /// Stops the service named in TaskPara1. A service already stopped succeeds at once;
        /// otherwise it polls up to 100 times with a 1,000 ms wait each and reports i + 1 as
        /// progress, so the bar climbs from 1 to 100 over about 100 seconds. If the service never
        /// stops, LastReason becomes "timed out"; exceptions, such as for an unknown service name,
        /// fail the task with their message.
        /// </summary>
        bool StopService(object sender, InstallTask it)
        {
            try
            {
                ServiceController service = new ServiceController(it.TaskPara1);
                if (service.Status == ServiceControllerStatus.Stopped)
                {
                    it.Done = true;
                    it.Success = true;
                    return true;
                }

                TimeSpan timeout = TimeSpan.FromMilliseconds(1000);
                service.Stop();

                for (int i = 0; i < 100; i++)
                {
                    try
                    {
                        // WaitForStatus throws when the wait times out; that is ignored and the
                        // status checked below.
                        service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                    }
                    catch (Exception e1)
                    {

                    }
                    if (service.Status == ServiceControllerStatus.Stopped)
                    {
                        it.Done = true;
                        it.Success = true;
                        return true;
                    }

                    (sender as BackgroundWorker).ReportProgress(i + 1);
                }


                if (service.Status == ServiceControllerStatus.Stopped)
                {
                    it.Done = true;
                    it.Success = true;
                    return true;
                }

                it.Done = true;
                it.Success = false;
                it.LastReason = "timed out";
            }
            catch (Exception e)
            {
                it.Done = true;
                it.Success = false;
                it.LastReason = e.Message;
            }

            return false;
        }

        /// <summary>
        /// Same pattern as StopService, waiting for Running instead of Stopped.
        /// RegisterPostgreSQLSvc reuses it after placing the PostgreSQL service name in TaskPara1.
        /// </summary>
        bool StartService(object sender, InstallTask it)
        {
            // Created outside the try block, so an exception from the constructor is caught by
            // HandleTask rather than here.
            ServiceController service = new ServiceController(it.TaskPara1);
            try
            {
                if (service.Status == ServiceControllerStatus.Running)
                {
                    it.Done = true;
                    it.Success = true;
                    return true;
                }

                TimeSpan timeout = TimeSpan.FromMilliseconds(1000);
                service.Start();

                for (int i = 0; i < 100; i++)
                {
                    try
                    {
                        service.WaitForStatus(ServiceControllerStatus.Running, timeout);
                    }
                    catch (Exception e1)
                    {

                    }
                    if (service.Status == ServiceControllerStatus.Running)
                    {
                        it.Done = true;
                        it.Success = true;
                        return true;
                    }

                    (sender as BackgroundWorker).ReportProgress(i + 1);
                }


                if (service.Status == ServiceControllerStatus.Running)
                {
                    it.Done = true;
                    it.Success = true;
                    return true;
                }

                it.Done = true;
                it.Success = false;
                it.LastReason = "timed out";
            }
            catch (Exception e)
            {
                it.Done = true;
                it.Success = false;
                it.LastReason = e.Message;
            }

            return false;
        }
        #region WizardPage Members

        /// <summary>
        /// The page never blocks moving forward.
        /// </summary>
        public bool CanNext()
        {
            return true;
        }

        /// <summary>
        /// The page never blocks moving back.
        /// </summary>
        public bool CanPrevious()
        {
            return true;
        }

        /// <summary>
        /// Releases the waiting worker by setting mStartEvent, then changes the headline for an
        /// uninstall or an upgrade; a new installation keeps the text from the page markup.
        /// </summary>
        public bool OnShow()
        {
            mStartEvent.Set();
            mShow = true;

            if (!InstallSettings.NewInstallation)
            {
                if (InstallSettings.RemoveInstallation)
                {
                    MainLabel.Content = "Uninstalling, it may take a while ...";
                }
                else
                {
                    MainLabel.Content = "Upgrading, it may take a while ...";
                }

            }
            return true;
        }

        /// <summary>
        /// Resets the event so a worker started later, such as by OnRetry, waits until the page is
        /// shown again; a worker already past WaitOne keeps running.
        /// </summary>
        public bool OnHide()
        {
            mStartEvent.Reset();
            mShow = false;
            return true;
        }

        /// <summary>
        /// Restores the progress view hidden by the failure branch of worker_ProgressChanged and
        /// starts a new worker. That worker passes WaitOne at once if the page is still shown and
        /// walks the task list again, skipping tasks that are done and successful.
        /// </summary>
        public bool OnRetry()
        {
            ProGrid.Visibility = Visibility.Visible;
            ErrorReason.Visibility = Visibility.Hidden;
            SubStatus.Visibility = Visibility.Visible;
          

            BackgroundWorker worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;
            worker.DoWork += worker_DoWork;
            worker.ProgressChanged += worker_ProgressChanged;

            worker.RunWorkerAsync();
            return true;
        }

        #endregion
    }
}

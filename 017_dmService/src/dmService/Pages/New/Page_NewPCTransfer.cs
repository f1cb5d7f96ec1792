/*
 * Drives the new-PC side of a migration for a client connected through the named pipe. ShowPage
 * resets the per-run flags, hooks the transfer view model's property changes and snapshots the
 * checked settings and files. It then starts the migration and launches a background worker that
 * polls progress. The property-change handler turns view model state into pipe messages (category
 * finished, settings progress, connection status, reconnect counts) and raises Finished once the
 * whole transfer ends. HidePage undoes the subscriptions and asks the worker to stop, while the
 * public methods forward client commands to the view model and find, recover or drop a saved
 * backup session.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Collections.ObjectModel;



using System.Diagnostics;
using System.Windows.Threading;
using DataMigration.Model;
using DataMigration.Model.Converters;
using DataMigration.ViewModel;
using DataMigration.Utilities;
using CommonModel.Models;
using DataMigration.Utilities.Helper;
using System.Windows;
using System.ServiceProcess;
using DMigration.NamedPipeProtocol;
using DataMigration.NamedPipeProtocol;
using MigrationTool.Transfer.Core;
using MigrationTool.Transfer.Services;
using MigrationTool.Transfer.Helper;
using GalaSoft.MvvmLight.Messaging;

namespace dmService.Pages.New
{
    /// <summary>
    /// Most operations read the view model from DataContext and return quietly when it is not a
    /// NewPCTransferExViewModel.
    /// </summary>
    public class Page_NewPCTransfer : Page_Base
    {
        /// <summary>
        /// Turns byte counts into display strings in RefreshRecentFilesInfo.
        /// </summary>
        private FileSizeToStringConverter conv = new FileSizeToStringConverter();



        static Page_NewPCTransfer instance;

        public static Page_NewPCTransfer Instance
        {
            get
            {
                // Double-checked locking: the inner test stops two threads that both saw null from
                // creating two pages.
                if (instance == null)
                {
                    lock (locker)
                    {
                        if (instance == null)
                        {
                            instance = new Page_NewPCTransfer();
                        }
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// Raised only by TaskDone, at most once per ShowPage because of m_bFinished.
        /// </summary>
        public event Action Finished;

        /// <summary>
        /// One-shot guards so each category-finished message goes to the pipe once per run;
        /// ShowPage clears all four.
        /// </summary>
        bool sysSettingHasFinish = false;
        bool recentFilesHasFinish = false;
        bool sysFolderFilesHasFinished = false;
        bool selectedRecentFilesHasFinished = false;

        /// <summary>
        /// Times each polling interval in RefreshFilesProgressBar; StartTransfer starts it, and the
        /// worker stops and resets it on every pass.
        /// </summary>
        Stopwatch stopwatch;

        public Page_NewPCTransfer()
        {
            // The page binds to the locator's view model; most of the class reaches it through
            // DataContext, while a few handlers read ViewModelLocator.NewPCTransferEx directly.
            NewPCTransferExViewModel newPCTransferEx = ViewModelLocator.NewPCTransferEx;

            this.DataContext = newPCTransferEx;

            settingsListForUI = new ObservableCollection<SettingsTransferItemEx>();

            filesListForUI = new ObservableCollection<RecentFileTransferItemEx>();

            stopwatch = new System.Diagnostics.Stopwatch();
        }

        /// <summary>
        /// Passes network availability straight to the view model and is ignored when no view model
        /// is bound.
        /// </summary>
        public void OnNetworkConnectionAvailable(bool isAvailable)
        {
            NewPCTransferExViewModel transferViewModel = this.DataContext as NewPCTransferExViewModel;

            if (transferViewModel == null)
            {
                return;
            }

            transferViewModel.OnNetworkConnectionAvailable(isAvailable);
        }

        private void InitData()
        {
            NewPCTransferExViewModel transferViewModel = this.DataContext as NewPCTransferExViewModel;

            if (transferViewModel == null)
            {
                return;
            }

            // The settings list is cleared and refilled in place, keeping only the checked items.
            settingsListForUI.Clear();

            foreach (SettingsTransferItemEx item in transferViewModel.SystemSettings.SystemSettings)
            {
                if (item.IsChecked)
                {
                    settingsListForUI.Add(item);
                }
            }

            // Files get a fresh collection of the checked items, which then replaces the field;
            // both progress loops and the OverallProgress checks walk this collection, so only
            // items checked at ShowPage time are counted.
            var files = new ObservableCollection<RecentFileTransferItemEx>();

            foreach (RecentFileTransferItemEx item in transferViewModel.RecentFilesMgr.RecentFiles)
            {
                if (item.IsChecked)
                {
                    files.Add(item);
                }
            }
            filesListForUI = files;
        }

        /// <summary>
        /// m_bFinished stops TaskDone repeating, m_hasRemoveOldPC stops a second RemoveOldPC call
        /// and m_bCanceledByUser stops a second local cancel; ShowPage clears all three.
        /// </summary>
        private bool m_bFinished = false;
        private bool m_hasRemoveOldPC = false;
        private bool m_bCanceledByUser = false;


        public override void ShowPage()
        {
            // Cleared before base.ShowPage so a page shown again starts with no category marked
            // finished.
            this.sysSettingHasFinish = false;
            this.recentFilesHasFinish = false;
            this.sysFolderFilesHasFinished = false;
            this.selectedRecentFilesHasFinished = false;
            base.ShowPage();

            try
            {
                m_bCanceledByUser = false;
                m_bFinished = false;
                m_hasRemoveOldPC = false;

                NewPCTransferExViewModel transferViewModel = this.DataContext as NewPCTransferExViewModel;

                if (transferViewModel == null)
                {
                    return;
                }

                transferViewModel.ResumeFailedTaskEventObserver = this.OnResumeFailedTasks;
                // Removing before adding keeps a single subscription when the page is shown again,
                // so pipe messages are not sent twice.
                transferViewModel.PropertyChanged -= TransferViewModel_PropertyChanged;
                transferViewModel.PropertyChanged += TransferViewModel_PropertyChanged;

                IMessenger messager = ViewModelLocator.Messenger;
                MvvmLightHelper.RegisterUniqueMessageHandler<DataMigration.Model.TransferItemEx>(messager, this, "Token_NewPCTransferViewModel_TransferringItem", NewPCTransferViewModel_TransferringItem);
                MvvmLightHelper.RegisterUniqueMessageHandler<string>(messager, this, "Token_NewPCTransferViewModel_MappedDrivers_Finish", NewPCTransferViewModel_MappedDriversFinish);

                // InitData must run before StartTransfer and RefreshProgressBar, because the
                // worker and the OverallProgress checks read filesListForUI.
                InitData();
                if (PublicData.Instance.LastBackupSession != null)
                {
                    // When a saved session is being resumed, the client is told which categories
                    // to show, using the fast-migration choices restored by
                    // OnUserChooseToRecoverBackupSessionCmd; settings and IE are sent as off.
                    if (PublicData.Instance.LastBackupSession.IsRecover)
                    {
                        ServiceMain.namedPipeServerPort.SendMessage(NamedPipeMessages.Req_SetTransferItems, new CommonModel.Models.TransferViewCategoryState()
                        {
                            RecentFilesState = PublicData.Instance.RecentFilesChosenInFastMigration,
                            SystemFolderFileState = PublicData.Instance.SystemFolderFilesChosenInFastMigration,
                            IEState = false,
                            SettingState = false,
                        });
                    }
                }

                RefreshRecentFilesInfo();

                // StartTransfer also starts the stopwatch that RefreshFilesProgressBar uses to
                // time its first interval.
                StartTransfer();
                RefreshProgressBar();

            }
            catch (Exception ex)
            {
                // Any failure is only logged, so the page stays shown with whatever steps ran
                // before the exception.
                LogHelper.LogError(LogHelper.Logger, "An error ocurr when showing transfer page: {0}", ex.Message);
            }
        }

        private void OnResumeFailedTasks() { }

        private void TransferViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            try
            {
                NewPCTransferExViewModel transferViewModel = this.DataContext as NewPCTransferExViewModel;
                if (transferViewModel != null)
                {
                    // On each overall progress change the completion of each file group is
                    // recomputed, but only until that group has been reported once.
                    if (e.PropertyName == "OverallProgress")
                    {
                        if (!this.sysFolderFilesHasFinished)
                        {
                            CoreCategoryType[] categoryTypes = new CoreCategoryType[] {
                            CoreCategoryType.Picture,
                            CoreCategoryType.Music,
                                CoreCategoryType.Video,
                                CoreCategoryType.Document,
                                CoreCategoryType.eBook,
                                CoreCategoryType.Other
                                };
                            // The scan stops at the first system-folder-category item that has not
                            // succeeded, so the flag ends true only if every such item succeeded.
                            // For example, Picture succeeded and Music still running gives true,
                            // then false, and the scan stops. With no such items the flag stays
                            // false and nothing is sent.
                            foreach(var item in this.filesListForUI)
                            { 
                                if (categoryTypes.Any(type => item.Category == type))
                                {
                                    if (item.Status == CoreItemStatus.TransferSuccessful)
                                    {
                                        this.sysFolderFilesHasFinished = true;
                                    }
                                    else
                                    {
                                        this.sysFolderFilesHasFinished = false;
                                        break;
                                    }
                                  
                                }
                            }

                            // Once true, the flag is not cleared again during this run, so the
                            // message goes out once.
                            if (this.sysFolderFilesHasFinished)
                            {
                                SysFolderFilesTransferFinished();
                            }
                        }

                        if (!this.selectedRecentFilesHasFinished)
                        {  
                            // Like the system folder check, every RecentFile item must have
                            // succeeded; the first one that has not stops the scan.
                            foreach (var item in this.filesListForUI)
                            {
                                if (item.Category == CoreCategoryType.RecentFile)
                                {

                                    if (item.Status == CoreItemStatus.TransferSuccessful)
                                    {
                                        this.selectedRecentFilesHasFinished = true;
                                    }
                                    else
                                    {
                                        this.selectedRecentFilesHasFinished = false;
                                        break;
                                    }
                                }
                            }

                            // As with system folders, a list with no RecentFile items reports
                            // nothing.
                            if (this.selectedRecentFilesHasFinished)
                            {
                                SelectedRecentFilesTransferFinished();
                            }
                        }
                    }
                    else if (e.PropertyName == "SysSettingsProgress")
                    {
                        // The counts come from the locator's view model rather than the
                        // DataContext reference.
                        transferViewModel = ViewModelLocator.NewPCTransferEx;
                        int appliedSettingsCount = transferViewModel.SystemSettings.AppliedSettingsCount;
                        int settingsCount = transferViewModel.SystemSettings.SettingsCount;

                        // A total of -1 or 0, or nothing applied yet, sends nothing; otherwise the
                        // client gets "applied|total", so 3 applied of 10 sends "3|10".
                        if (settingsCount != -1 &&
                            settingsCount != 0 &&
                            appliedSettingsCount != 0)
                        {
                            string processStr = string.Format("{0}|{1}", appliedSettingsCount, settingsCount);
                            ServiceMain.namedPipeServerPort.SendMessage(NamedPipeMessages.Req_SettingTransferProcess, processStr);
                        }
                    }
                    else if (e.PropertyName == "Finished")
                    {
                        // Settings and files finish independently; each is reported once, guarded
                        // by its own flag.
                        if (transferViewModel.SystemSettings.Finished)
                        {
                            if (!sysSettingHasFinish)
                            {
                                sysSettingHasFinish = true;
                                SettingsTransferFinish();
                            }
                        }

                        if (transferViewModel.RecentFilesMgr.Finished)
                        {
                            if (!recentFilesHasFinish)
                            {
                                recentFilesHasFinish = true;
                                FilesTransferFinish();
                            }
                        }

                        // A finished transfer takes precedence; otherwise, once the old PC can be
                        // removed, RemoveOldPC runs once per run.
                        if (transferViewModel.Finished)
                        {
                            TaskDone();
                        }
                        else if (transferViewModel.CanRemoveOldPC)
                        {
                            if (!m_hasRemoveOldPC)
                            {
                                ViewModelLocator.NewPCTransferEx.RemoveOldPCCommand.Execute(null);
                                m_hasRemoveOldPC = true;
                            }
                        }
                    }
                    else if (e.PropertyName == "ContextStatus")
                    {
                        // Connected, ManuallyDisconnected and LosingConnection are forwarded as
                        // text, while Disconnect instead cancels the transfer locally.
                        if (transferViewModel.ContextStatus == CoreContextStatus.Connected)
                        {
                            ServiceMain.namedPipeServerPort.SendMessage(NamedPipeMessages.Req_ConnectionStatus, "Connected");
                        }
                        else if (transferViewModel.ContextStatus == CoreContextStatus.Disconnect)
                        {
                            try
                            {
                                // Disconnect cancels only while the transfer is unfinished, the
                                // old PC has not been removed and no local cancel has run;
                                // cancelButton_Click sets m_bCanceledByUser, so a repeated
                                // Disconnect does nothing.
                                if (!m_bFinished && !m_hasRemoveOldPC)
                                {
                                    if (!m_bCanceledByUser)
                                    {
                                        cancelButton_Click();
                                    }
                                }
                            }
                            catch (Exception ee)
                            {
                                LogHelper.LogError(LogHelper.Logger, ee.Message);
                            }
                        }
                        else if (transferViewModel.ContextStatus == CoreContextStatus.ManuallyDisconnected)
                        {
                            ServiceMain.namedPipeServerPort.SendMessage(NamedPipeMessages.Req_ConnectionStatus, "ManuallyDisconnected");
                        }
                        else if (transferViewModel.ContextStatus == CoreContextStatus.LosingConnection)
                        {
                            ServiceMain.namedPipeServerPort.SendMessage(NamedPipeMessages.Req_ConnectionStatus, "LosingConnection");
                            Page_Base.Logger.Debug("LosingConnection");
                        }
                       
                    }
                    else if (e.PropertyName == "LoadBackupSessionResult")
                    {
                        // Only Cancel and Error are forwarded; any other result sends nothing.
                        switch (transferViewModel.LoadBackupSessionResult)
                        {
                            case ResultStatus.Cancel:
                                ServiceMain.namedPipeServerPort.SendMessage(NamedPipeMessages.RequestLoadBackupSessionResult, "cancel");
                                break;
                            case ResultStatus.Error:
                                ServiceMain.namedPipeServerPort.SendMessage(NamedPipeMessages.RequestLoadBackupSessionResult, "error");
                                break;

                        }

                    }
                    else if (e.PropertyName == "RetryConnectCountChange")
                    {
                        ServiceMain.namedPipeServerPort.SendMessage(NamedPipeMessages.ReconnectCountChanged, transferViewModel.RetryCount.ToString());
                    }
                    else if (e.PropertyName == "ReconnectionStarted")
                    {
                        ServiceMain.namedPipeServerPort.SendMessage(NamedPipeMessages.ReconnectionStarted);
                    }
                }

                // Runs after every property change, whatever its name, and also when DataContext
                // is not the expected view model.
                RefreshRecentFilesInfo();
            }
            catch (Exception ex)
            {
                LogHelper.LogError(LogHelper.Logger, "An error occur in transferViewModel property change event :{0}", ex.Message);
            }
        }

        private void NewPCTransferViewModel_TransferringItem(TransferItemEx item)
        {
           
        }

        /// <summary>
        /// The mapped-drives finished notice goes to the client with an empty payload.
        /// </summary>
        private void NewPCTransferViewModel_MappedDriversFinish(string arg)
        {
            ServiceMain.namedPipeServerPort.SendMessage(NamedPipeMessages.Req_MappedDrivers, string.Empty);
        }

        public override void HidePage()
        {
            // The saved session is forgotten on hide, so a later ShowPage does not send the
            // recover request again.
            PublicData.Instance.LastBackupSession = null;
            base.HidePage();
            try
            {
                NewPCTransferExViewModel transferViewModel = this.DataContext as NewPCTransferExViewModel;

                if (transferViewModel != null)
                {
                    transferViewModel.ResetReconnectTimes();
                    transferViewModel.ResumeFailedTaskEventObserver -= this.OnResumeFailedTasks;
                    transferViewModel.PropertyChanged -= TransferViewModel_PropertyChanged;
                }

                MvvmLightHelper.UnRegisterUniqueMessageHandler<DataMigration.Model.TransferItemEx>(ViewModelLocator.Messenger, this, "Token_NewPCTransferViewModel_TransferringItem", NewPCTransferViewModel_TransferringItem);
                MvvmLightHelper.UnRegisterUniqueMessageHandler<string>(ViewModelLocator.Messenger, this, "Token_NewPCTransferViewModel_MappedDrivers_Finish", NewPCTransferViewModel_MappedDriversFinish);

                // CancelAsync only sets CancellationPending, so the polling loop may finish its
                // current pass and send its messages after HidePage returns.
                if (RefreshProgressBarThread != null)
                {
                    RefreshProgressBarThread.CancelAsync();
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError(LogHelper.Logger, "An error ocurr when hiding transfer page: {0}", ex.Message);
            }
        }

        private void TaskDone()
        {
            try
            {
                // The guard makes Finished fire once, even though every Finished property change
                // with a finished view model reaches here.
                if (m_bFinished) return;

                m_bFinished = true;

                if (this.Finished != null)
                    this.Finished();

                Logger.Debug("TaskDone End");
            }
            catch (Exception ex)
            {
                LogHelper.LogError(LogHelper.Logger, "An error ocurr in task done of transfer page: {0}", ex.Message);
            }
        }

        private void StartTransfer()
        {
            NewPCTransferExViewModel transferViewModel = this.DataContext as NewPCTransferExViewModel;

            if (transferViewModel == null)
            {
                return;
            }

            transferViewModel.StartMigrationCommand.Execute(null);
            stopwatch.Start();
        }



        /// <summary>
        /// Only stops the polling worker; flags and subscriptions are left for ShowPage and
        /// HidePage to handle.
        /// </summary>
        public void Reset()
        {
            if (RefreshProgressBarThread != null)
            {
                RefreshProgressBarThread.CancelAsync();
            }
        }

        public void PauseTransfer()
        {
            NewPCTransferExViewModel transferViewModel = this.DataContext as NewPCTransferExViewModel;

            if (transferViewModel == null)
            {
                return;
            }

            transferViewModel.PauseDownloadCommand.Execute(null);
        }

        public void TransferMore()
        {
            NewPCTransferExViewModel transferViewModel = this.DataContext as NewPCTransferExViewModel;

            if (transferViewModel == null)
            {
                return;
            }

            transferViewModel.TransferMoreCommand.Execute(null);
        }

        public void CancelTransfer()
        {
            // The saved backup session is dropped before the download is cancelled, and even when
            // no view model is bound.
            if (PublicData.Instance.LastBackupSession != null)
            {
                BackupSessionHelper.DropSession(PublicData.Instance.LastBackupSession);
            }

            NewPCTransferExViewModel transferViewModel = this.DataContext as NewPCTransferExViewModel;

            if (transferViewModel == null)
            {
                return;
            }

            transferViewModel.CancelDownloadCommand.Execute(null);
        }

        public void ResumeTransfer()
        {
            NewPCTransferExViewModel transferViewModel = this.DataContext as NewPCTransferExViewModel;

            if (transferViewModel == null)
            {
                return;
            }

            transferViewModel.ResumeDownloadCommand.Execute(null);
        }

        /// <summary>
        /// Adds TransferredSize and TotalSize over every recent file in the view model, not just
        /// the checked snapshot, and formats both totals with conv.
        /// </summary>
        private void RefreshRecentFilesInfo()
        {
            NewPCTransferExViewModel transferViewModel = this.DataContext as NewPCTransferExViewModel;

            if (transferViewModel == null)
            {
                return;
            }

            long transferredSize = 0, totalSize = 0;
            foreach (RecentFileTransferItemEx file in transferViewModel.RecentFilesMgr.RecentFiles)
            {
                transferredSize += file.TransferredSize;
                totalSize += file.TotalSize;
            }

            string transStr = conv.Convert(transferredSize, null, null, null).ToString();
            string totalStr = conv.Convert(totalSize, null, null, null).ToString();
        }

        ObservableCollection<SettingsTransferItemEx> settingsListForUI;
        ObservableCollection<RecentFileTransferItemEx> filesListForUI;
        /// <summary>
        /// A polling worker that each RefreshProgressBar call creates anew; HidePage and Reset
        /// cancel it.
        /// </summary>
        BackgroundWorker RefreshProgressBarThread;

        private void SettingsTransferFinish()
        {
            NewPCTransferExViewModel transferViewModel = ViewModelLocator.NewPCTransferEx;
            // Sends the whole settings list, with each item's state, as the settings-finished
            // response.
            ServiceMain.namedPipeServerPort.SendMessage(NamedPipeMessages.Res_StartSettingsTransfer, transferViewModel.SystemSettings.SystemSettings);
        }

        /// <summary>
        /// Reports the files group as finished to the client, with -1 as the payload.
        /// </summary>
        private void FilesTransferFinish()
        {
            int failedCount = 0;
            foreach (RecentFileTransferItemEx item in ViewModelLocator.NewPCTransferEx.RecentFilesMgr.RecentFiles)
            {
                if (!item.IsAllSuccessful)
                {
                    failedCount++;
                }
            }
            ServiceMain.namedPipeServerPort.SendMessage(NamedPipeMessages.Res_StartRecentFileTransfer, -1);
        }

        /// <summary>
        /// Same -1 payload as FilesTransferFinish, for the system-folder group; the next method
        /// does the same for selected recent files.
        /// </summary>
        private void SysFolderFilesTransferFinished()
        {
            ServiceMain.namedPipeServerPort.SendMessage(NamedPipeMessages.Res_StartSystemFolderFilesTransfer, -1);
        }

        private void SelectedRecentFilesTransferFinished()
        {
            ServiceMain.namedPipeServerPort.SendMessage(NamedPipeMessages.Res_StartSelectedRecentFilesTransfer, -1);
        }

        /// <summary>
        /// This is the local cancel path after a Disconnect. The flag is set first so later
        /// Disconnect notices skip it, and both finish messages tell the client that settings and
        /// files have ended. Then the view model disconnects, resets its modules and cancels, in
        /// that order.
        /// </summary>
        private void cancelButton_Click()
        {
            m_bCanceledByUser = true;
            SettingsTransferFinish();
            FilesTransferFinish();

            NewPCTransferExViewModel vm = this.DataContext as NewPCTransferExViewModel;
            if (vm != null)
            {
                vm.DisconnectCommand.Execute(null);
                vm.ResetModulesCommand.Execute(null);
                vm.CancelCommand.Execute(null);
            }
        }

        private void RefreshProgressBar()
        {

            // Customized or retried migrations get the overall rate-and-time loop, and fast
            // migrations get the per-group loop. DoWork runs on a thread-pool thread, not the UI
            // thread.
            RefreshProgressBarThread = new BackgroundWorker();
            RefreshProgressBarThread.WorkerSupportsCancellation = true;

            if (PublicData.Instance.IsCustomizeMigration || PublicData.Instance.RetrySession)
            {
                RefreshProgressBarThread.DoWork += RefreshFilesProgressBar;
            }
            else
            {
                RefreshProgressBarThread.DoWork += RefreshSystemFolderFilesAndRecentFilesProgress;
            }

            RefreshProgressBarThread.RunWorkerAsync();
        }

        /// <summary>
        /// Reports overall progress for customized or retried migrations. Each pass sums sizes over
        /// the checked files, waits 500 ms and times the interval. It then sends the totals, an
        /// estimated time left from a six-sample moving rate, and the current file name. It stops
        /// when cancellation is requested or the transferred share reaches 1.
        /// </summary>
        private void RefreshFilesProgressBar(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = this.RefreshProgressBarThread;

            double aveRate = 0.0;
            double percentage = 0.0;
            double totalElapsed = 0.0;//檔案傳輸時間
            long estimatedLeftSeconds = Int64.MaxValue;
            long totalTransferredSize;
            long preTransSize = 0;
            long totalSize;
            // A ring buffer of the last six samples: column 0 holds the bytes moved during an
            // interval, column 1 its length in seconds, and jj is the next slot to overwrite.
            double[,] aveArry = new double[6, 2];

            int jj = 0;

            double ff = 0.0;

            double count = 0;

            do
            {
                // Restarts the stopwatch that the previous pass stopped and reset, so each
                // interval covers the summing plus the 500 ms sleep.
                if (!stopwatch.IsRunning)
                {
                    stopwatch.Start();
                }
                totalTransferredSize = 0;
                totalSize = 0;

                foreach (RecentFileTransferItemEx item in filesListForUI)
                {
                    totalTransferredSize += item.TransferredSize;
                    totalSize += item.TotalSize;
                }

                // With nothing transferred yet, the stopwatch is reset and continue goes straight
                // to the loop condition, so the sums are taken again at once with no sleep.
                if (totalTransferredSize <= 0)
                {
                    stopwatch.Reset();
                    continue;
                }
                Thread.Sleep(500);
                stopwatch.Stop();
                TimeSpan ts1 = stopwatch.Elapsed;
                count = ts1.TotalSeconds;
                stopwatch.Reset();
                totalElapsed += count;
                // The first sample's delta is everything transferred so far, because preTransSize
                // starts at 0.
                aveArry[jj, 0] = totalTransferredSize - preTransSize;
                aveArry[jj, 1] = ts1.TotalSeconds;
                preTransSize = totalTransferredSize;
                if (++jj >= 6)
                {
                    jj = 0;
                }
                ff = 0.0;
                double rFF = 0.0;
                for (int ii = 0; ii < 6; ii++)
                {
                    rFF += aveArry[ii, 0];
                    ff += aveArry[ii, 1];
                }
                // The rate is total bytes over total seconds across all six slots, and unfilled
                // slots add 0 to both. For example, six slots of 1,000,000 bytes in 0.5 s give
                // 6,000,000 / 3 = 2,000,000 bytes per second, and 10,000,000 bytes left give 5
                // seconds.
                aveRate = (ff == 0) ? 0 : rFF / ff;

                // A zero rate reports 0 seconds left instead of dividing by zero.
                estimatedLeftSeconds = (aveRate == 0) ? 0 : (long)((totalSize - totalTransferredSize) / aveRate);

                percentage = (totalSize == 0) ? 0 : (double)totalTransferredSize / totalSize;
                // The message is transferred|total|secondsLeft|bytesPerSecond|lastIntervalSeconds.
                var progressStr = string.Format("{0}|{1}|{2}|{3}|{4}", totalTransferredSize, totalSize, estimatedLeftSeconds, aveRate, count);
                ServiceMain.namedPipeServerPort.SendMessage(NamedPipeMessages.Req_TransferInfo, progressStr);
                sendTransferingFileName();

            } while (!worker.CancellationPending && percentage < 1);
        }

        /// <summary>
        /// Reports fast-migration progress. Each pass sums sizes into a system-folder group and a
        /// recent-files group, waits 500 ms, and sends one message per chosen group plus the
        /// current file name.
        /// </summary>
        private void RefreshSystemFolderFilesAndRecentFilesProgress(object sender, DoWorkEventArgs e)
        {
            CoreCategoryType[] categoryTypes = new CoreCategoryType[] {
                           CoreCategoryType.Picture,
                           CoreCategoryType.Music,
                               CoreCategoryType.Video,
                               CoreCategoryType.Document,
                               CoreCategoryType.eBook,
                               CoreCategoryType.Other
                               };

            BackgroundWorker worker = this.RefreshProgressBarThread;

            double systemPercentage = 0;
            double recentPercentage = 0;

            // With neither group chosen there is nothing to report, so the worker ends at once.
            if (!PublicData.Instance.RecentFilesChosenInFastMigration && !PublicData.Instance.SystemFolderFilesChosenInFastMigration)
            {
                return;
            }

            do
            {
                long systemTransferredSize = 0, systemTotalSize = 0;
                long recentTransferSize = 0, recentTotalSize = 0;

                foreach (RecentFileTransferItemEx item in filesListForUI)
                {

                    // System-folder categories count toward the system group when system folder
                    // files were chosen and toward the recent group otherwise. RecentFile items
                    // count only when recent files were chosen, and other categories are ignored.
                    if (categoryTypes.Any(type => item.Category == type))
                    {
                        if (PublicData.Instance.SystemFolderFilesChosenInFastMigration)
                        {
                            systemTransferredSize += item.TransferredSize;
                            systemTotalSize += item.TotalSize;
                        }
                        else
                        {
                            recentTransferSize += item.TransferredSize;
                            recentTotalSize += item.TotalSize;
                        }
                    }
                    else if(item.Category == CoreCategoryType.RecentFile)
                    {
                        if (PublicData.Instance.RecentFilesChosenInFastMigration)
                        {
                            recentTransferSize += item.TransferredSize;
                            recentTotalSize += item.TotalSize;
                        } 
                    }
                }

                // The sleep sits between summing and sending, so each message carries sizes read
                // up to 500 ms earlier.
                Thread.Sleep(500);

                if (PublicData.Instance.SystemFolderFilesChosenInFastMigration)
                {
                    systemPercentage = (systemTotalSize == 0) ? 0 : (double)systemTransferredSize / systemTotalSize;
                    // The payload is transferred|total in bytes, for example "512|2048".
                    var systemTransInfo = string.Format("{0}|{1}", systemTransferredSize, systemTotalSize);

                    ServiceMain.namedPipeServerPort.SendMessage(NamedPipeMessages.Req_SysFilesTransProcess, systemTransInfo);
                }

                if (PublicData.Instance.RecentFilesChosenInFastMigration)
                {
                    recentPercentage = (recentTotalSize == 0) ? 0 : recentTransferSize / recentTotalSize;
                    var recentTransInfo = string.Format("{0}|{1}", recentTransferSize, recentTotalSize);

                    ServiceMain.namedPipeServerPort.SendMessage(NamedPipeMessages.Req_RecentFilesTransProcess, recentTransInfo);
                }
                sendTransferingFileName();


                // Cancellation is checked only after a pass has sent its messages.
                if (worker.CancellationPending)
                {
                    break;
                }

                // The loop exits once every chosen group's percentage has reached 1; any chosen
                // group below that keeps the polling going.
                if (PublicData.Instance.SystemFolderFilesChosenInFastMigration)
                {
                    if (systemPercentage < 1)
                    {
                        continue;
                    }
                }

                if (PublicData.Instance.RecentFilesChosenInFastMigration)
                {
                    if (recentPercentage < 1)
                    {
                        continue;
                    }
                }

                break;

            } while (true);
        }


        /// <summary>
        /// Sends the name of the recent-files manager's current item; nothing is sent when no item
        /// is in flight or no view model is bound.
        /// </summary>
        private void sendTransferingFileName()
        {
            var newPcTransferViewModel = DataContext as NewPCTransferExViewModel;
            if (newPcTransferViewModel != null &&
                newPcTransferViewModel.RecentFilesMgr.TransferringItem.TransferringItem != null)
            {
                var name = newPcTransferViewModel.RecentFilesMgr.TransferringItem.TransferringItem.Name;
                ServiceMain.namedPipeServerPort.SendMessage(NamedPipeMessages.Req_TransferCoreTransferingFilePath, name);
            }
        }

        public void OnUserChooseToRecoverBackupSessionCmd(object args)
        {
            var userChoose = args as string;
            // Only the exact string "recover" restores the session; null or any other value drops
            // the saved session and cleans the view model's temp files.
            if (userChoose != null && userChoose == "recover")
            {
                if (PublicData.Instance.LastBackupSession != null)
                {
                    // Copies the session's migration mode and fast-migration choices so that the
                    // progress loop and ShowPage use them; IsRecover tells ShowPage to send
                    // Req_SetTransferItems.
                    PublicData.Instance.IsCustomizeMigration = PublicData.Instance.LastBackupSession.IsCustomizeMigration;
                    PublicData.Instance.RecentFilesChosenInFastMigration = PublicData.Instance.LastBackupSession.RecentFilesChosenInFastMigration;
                    PublicData.Instance.SystemFolderFilesChosenInFastMigration = PublicData.Instance.LastBackupSession.SystemFolderFilesChosenInFastMigration;
                    PublicData.Instance.LastBackupSession.IsRecover = true;
                }
            }
            else 
            {
                BackupSessionHelper.DropSession(PublicData.Instance.LastBackupSession);
                ViewModelLocator.NewPCTransferEx.CleanTempFiles();
            }
        }

        public void SearchBackupSessionHeader(bool sendResponseDirectly=false)
        {
            // Clearing first means LastBackupSession is set again only by a successful search
            // callback.
            PublicData.Instance.LastBackupSession = null;

            if (sendResponseDirectly)
            {
                // Direct mode skips the search and answers through the callback's failure branch,
                // which sends an empty result.
                OnBackupSessionFoundCallBack(ResultStatus.Cancel, null);
                return;
            }

            // If an item-state update can still be cancelled, its cancellation is requested first;
            // otherwise the flag is set. Either way the asynchronous search then runs and reports
            // to OnBackupSessionFoundCallBack.
            if (PublicData.Instance.CanCancelUpdateItemState)
            {
                TransferSessionBackupService.Instance.CancelUpdateOperationAsync();
            }

            else
            {
                PublicData.Instance.CanCancelUpdateItemState = true;
            }
            TransferSessionBackupService.Instance.SearchBackupSessionHeaderAsync(OnBackupSessionFoundCallBack);
        }

        protected void OnBackupSessionFoundCallBack(ResultStatus resultStatus, BackupSessionInfo backupSessionInfo)
        {
            // Success needs an OK status, a session and a SessionId; the session is then kept and
            // sent as JSON, or as an empty string if serialization returns null.
            if ((resultStatus == ResultStatus.OK) && (backupSessionInfo != null)
                && (backupSessionInfo.SessionId != null))
            {
                LogHelper.LogInfo("Search backup session feed backup with successful result");
                PublicData.Instance.LastBackupSession = backupSessionInfo;
                var returnValue =JsonHelper.ToJson<BackupSessionInfo>(backupSessionInfo);
                ServiceMain.namedPipeServerPort.SendMessage(NamedPipeMessages.RequestBackupSessionHeaderResult, returnValue ?? "");
            }
            else
            {
                LogHelper.LogInfo("Search backup session feed backup with failed result");
                ServiceMain.namedPipeServerPort.SendMessage(NamedPipeMessages.RequestBackupSessionHeaderResult, "");
            }
        }

        public void OnCheckFileOccupied(string arg)
        {
            var vm = this.DataContext as NewPCTransferExViewModel;
            // arg is a JSON array of file paths, which is passed on as a list.
            var files = JsonHelper.FromJson<List<string>>(arg);
            vm.RequestFilesOccupiedStatus(files);
        }

        public void OnStartDownload(string arg)
        {
            var vm = this.DataContext as NewPCTransferExViewModel;
            // The raw argument is passed as the command parameter.
            vm.StartDownloadCommand.Execute(arg);
        }
    }
}

/*
 * Runs the transfer stage of a migration and reports its state over the named pipe. ShowPage
 * resets the per-run flags, hooks the view model's PropertyChanged and two messenger tokens, and
 * collects the checked items with InitData. It then starts the migration and a BackgroundWorker
 * that polls byte counts every half second and sends progress strings.
 * TransferViewModel_PropertyChanged turns view model changes into one-time finish messages per
 * category, the Finished event, removal of the old PC or a cancel path, while HidePage undoes the
 * hooks and cancels the worker. Separate entry points search for a saved backup session and apply
 * the user's choice to recover or drop it.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Controls;
using MigrationTool.Transfer.Services;
using MigrationTool.Transfer.Utilities;
using MigrationManager.Logic.Helper;
using DataMigration.Utilities;
using System.ComponentModel;
using MigrationTool.Transfer.Helper;
using DataMigration.NamedPipeProtocol;
using System.Windows.Threading;
using DataMigration.Model;
using DataMigration.ViewModel;
using Newtonsoft.Json;
using System.Net.NetworkInformation;
using Microsoft.TeamFoundation.MigrationTool;
using DataMigration.Utilities.Helper;
using MigrationTool.Transfer.Core;
using DataMigration.Model.Converters;
using Microsoft.Win32;
using DataMigration.View.Properties;
using DMigration.NamedPipeProtocol;
using CommonModel.Models;
using DataMigration.ViewModel.Helper;
using DataMigration.Model.BusinessObjects;


namespace dmService.Pages.New 
{
    /// <summary>
    /// transfer page
    /// </summary>
    public class Page_NewPCTransfer : Page_Base
    {
        #region Singleton
        /// <summary>
        /// Lazily created shared page; double-checked locking on locker means concurrent first
        /// reads create only one instance.
        /// </summary>
        private static Page_NewPCTransfer instance = null;

        public static Page_NewPCTransfer Instance
        {
            get
            {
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
        #endregion

        /// <summary>
        /// Raised by TaskDone, at most once per ShowPage because m_bFinished guards it.
        /// </summary>
        public event Action Finished;
        /// <summary>
        /// One-shot flags, reset in ShowPage, so each category's finish message goes out once per
        /// run even though the view model raises the same property change many times.
        /// </summary>
        private bool sysSettingHasFinish = false;
        private bool recentFilesHasFinish = false;
        private bool sysFolderFilesHasFinished = false;
        private bool selectedRecentFilesHasFinished = false;

        /// <summary>
        /// Measures transfer time for the byte-rate estimate; started in StartTransfer and paused
        /// and resumed by the customized progress loop.
        /// </summary>
        private Stopwatch stopwatch;

        private ObservableCollection<SettingsTransferItemEx> settingsListForUI;
        /// <summary>
        /// Holds the checked recent-file items that the property handler and both progress loops
        /// scan; InitData replaces it with a new collection rather than clearing it.
        /// </summary>
        private ObservableCollection<RecentFileTransferItemEx> filesListForUI;

        public Page_NewPCTransfer()
        {
            // Every later DataContext cast relies on this view model; if DataContext is replaced
            // by something else, those methods return early or skip their work.
            NewPCTransferExViewModel newPCTransferExViewModel = ViewModelLocator.NewPCTransferEx;
            this.DataContext = newPCTransferExViewModel;
            settingsListForUI = new ObservableCollection<SettingsTransferItemEx>();
            filesListForUI = new ObservableCollection<RecentFileTransferItemEx>();
            stopwatch = new Stopwatch();
        }
        private FileSizeToStringConverter conv = new FileSizeToStringConverter();


        private void InitData()
        {
            var newPCTransferViewModel = this.DataContext as NewPCTransferExViewModel;
            if (newPCTransferViewModel == null)
                return;

            // The settings list is cleared and refilled in place, so repeated ShowPage calls do
            // not accumulate entries.
            settingsListForUI.Clear();

            foreach (var setting in newPCTransferViewModel.SystemSettings.SystemSettings)
            {
                if (!setting.IsChecked) continue;
                settingsListForUI.Add(setting);
            }


            var files = new ObservableCollection<RecentFileTransferItemEx>();
            foreach (var file in newPCTransferViewModel.RecentFilesMgr.RecentFiles)
            {
                if (!file.IsChecked) continue;
                files.Add(file);
            }
            // Assigning a fresh collection means any loop still reading the old one keeps its own
            // snapshot.
            filesListForUI = files;
        }

        public override void ShowPage()
        {
            // Flags are cleared before anything is hooked up, so a redisplayed page can send its
            // finish messages again.
            sysSettingHasFinish = false;
            recentFilesHasFinish = false;
            sysFolderFilesHasFinished = false;
            selectedRecentFilesHasFinished = false;
            base.ShowPage();

            try
            {
                m_bCanceledByUser = false;

                m_bFinished = false;
                m_hasRemoveOldPC = false;
                var newPCTransferViewModel = this.DataContext as NewPCTransferExViewModel;
                if (newPCTransferViewModel == null)
                    return;

                // Assigned with = so it replaces any earlier observer; HidePage removes it again.
                newPCTransferViewModel.ResumeFailedTaskEventObserver = new Action(OnResumeFailedTasks);

                // Removing before adding keeps a single subscription when ShowPage runs more than
                // once.
                newPCTransferViewModel.PropertyChanged -= TransferViewModel_PropertyChanged;
                newPCTransferViewModel.PropertyChanged += TransferViewModel_PropertyChanged;
                
                var messenger = ViewModelLocator.Messenger;
                messenger.RegisterUniqueMessageHandler<TransferItemEx>(this,
                  "Token_NewPCTransferViewModel_TransferringItem",
                  NewPCTransferViewModel_TransferringItem);

                messenger.RegisterUniqueMessageHandler<string>(this,
                  "Token_NewPCTransferViewModel_MappedDrivers_Finish",
                  NewPCTransferViewModel_MappedDriversFinish);

                InitData();
                // For a recovered session, the client is told which categories were chosen in fast
                // migration; IE and settings are always reported as false here.
                if (PublicData.Instance.LastBackupSession != null)
                {
                    if (PublicData.Instance.LastBackupSession.IsRecover)
                    {
                        ServiceMain.namedPipeServerPort.SendMessage(
                 (int)NamedPipeMessageType.Message_TransferRecentFilesState,
                 new TransferViewCategoryState
                 {
                     RecentFilesState = PublicData.Instance.RecentFilesChosenInFastMigration,
                     SystemFolderFileState = PublicData.Instance.SystemFolderFilesChosenInFastMigration,
                     IEState = false,
                     SettingState = false
                 }
                 );
                    }
                }
                // InitData must have run first: StartTransfer starts the migration and
                // RefreshProgressBar starts a worker that reads filesListForUI straight away.
                RefreshRecentFilesInfo();
                StartTransfer();
                RefreshProgressBar();
            }
            catch (Exception ex)
            {
                // Only the message is logged; the exception does not reach the caller.
                LogHelper.LogError(LogHelper.Logger, "An error ocurr when showing transfer page: {0}", ex.Message);
            }

        }

        private void OnResumeFailedTasks()
        {
            
        }

        private void TransferViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            try
            {
                var newPCTransferViewModel = this.DataContext as NewPCTransferExViewModel;
                if (newPCTransferViewModel != null)
                {
                    //overall progress
                    if (e.PropertyName == "OverallProgress")
                    {
                        // The flag ends true only if at least one item is in the five system
                        // folder categories and all of them are Completed; with none present it
                        // stays false and no message is sent. For example, statuses Completed,
                        // Completed, Running stop at the third item with false.
                        if (!sysFolderFilesHasFinished)
                        {
                            CoreCategoryType[] settingsTypes = {
                                              CoreCategoryType.RootFiles,
                                              CoreCategoryType.MyDocuments,
                                              CoreCategoryType.MyPictures,
                                              CoreCategoryType.MyMusic,
                                              CoreCategoryType.MyVideos,
                                          };
                            foreach (var item in filesListForUI)
                            {
                                if (settingsTypes.Any(type => item.Category == type))
                                {
                                    if (item.Status == CoreItemStatus.Completed)
                                    {
                                        sysFolderFilesHasFinished = true;
                                    }
                                    else
                                    {
                                        sysFolderFilesHasFinished = false;
                                        break;
                                    }
                                }
                            }

                            // Because the outer check skips the scan once the flag is true, this
                            // message goes out once per run.
                            if(sysFolderFilesHasFinished) SysFolderFilesTransferFinished();
                        }
                        


                        // Like the system folder check, every SelectedRecentFiles item must be
                        // Completed; the first one that is not stops the scan.
                        if (!selectedRecentFilesHasFinished)
                        {
                            foreach (var hashMap in filesListForUI)
                            {
                                if (hashMap.Category == CoreCategoryType.SelectedRecentFiles)
                                {
                                    if (hashMap.Status == CoreItemStatus.Completed)
                                    {
                                        selectedRecentFilesHasFinished = true;
                                    }
                                    else
                                    {
                                        selectedRecentFilesHasFinished = false;
                                        break;
                                    }
                                }
                            }

                            if (selectedRecentFilesHasFinished) SelectedRecentFilesTransferFinished();
                        }
                        
                    }

                    else if (e.PropertyName == "SysSettingsProgress")
                    {
                        var vm = ViewModelLocator.NewPCTransferEx;
                        int applied = vm.SystemSettings.AppliedSettingsCount;
                        int total = vm.SystemSettings.SettingsCount;

                        // Sends "applied|total", for example "3|12", only once some settings are
                        // applied and the total is known (not -1 or 0).
                        if(total!=-1 && total != 0 && applied !=0)
                        {
                            string progress = string.Format("{0}|{1}", applied, total);
                            ServiceMain.namedPipeServerPort.SendMessage(
                                (int)NamedPipeMessageType.Message_TransferSysSettings_Progress, progress);
                        }
                    }

                    else if (e.PropertyName == "Finished")
                    {
                        // the part of system settings has finished
                        if (newPCTransferViewModel.SystemSettings.Finished && !sysSettingHasFinish)
                        {
                            sysSettingHasFinish = true;
                            SettingsTransferFinish();
                        }

                        // the part of files has finished
                        if (newPCTransferViewModel.RecentFilesMgr.Finished && !recentFilesHasFinish)
                        {
                            recentFilesHasFinish = true;
                            FilesTransferFinish();
                        }

                        // total transfer has finished
                        if (newPCTransferViewModel.Finished)
                        {
                            // TaskDone has its own guard, so reaching this branch again does not
                            // raise Finished twice.
                            TaskDone();
                        }
                        else if (newPCTransferViewModel.CanRemoveOldPC && !m_hasRemoveOldPC)
                        {
                            ViewModelLocator.NewPCTransferEx.RemoveOldPCCommand.Execute(null);
                            m_hasRemoveOldPC = true;
                        }
                    }
                    else if (e.PropertyName == "ContextStatus")
                    {
                        if (newPCTransferViewModel.ContextStatus == CoreContextStatus.LosingConnection || newPCTransferViewModel.ContextStatus == CoreContextStatus.Reconnected)
                        {

                        }
                        else if (newPCTransferViewModel.ContextStatus == CoreContextStatus.Canceled)
                        {
                            try
                            {
                                // A Canceled status after completion, after removal of the old PC,
                                // or after an earlier cancel path does not send the results a
                                // second time.
                                if (!m_bFinished && !m_hasRemoveOldPC && !m_bCanceledByUser)
                                {
                                    cancelButton_Click();
                                }
                            }
                            catch (Exception ex)
                            {
                                LogHelper.LogError(LogHelper.Logger, ex.Message);
                            }
                        }
                        else if (newPCTransferViewModel.ContextStatus == CoreContextStatus.LosingConnectionInSync)
                        {
                            // A lost connection during sync is reported to the client as a cable
                            // disconnect with the text "ManuallyDisconnected".
                            ServiceMain.namedPipeServerPort.SendMessage(
                                (int)NamedPipeMessageType.Message_PHYSICALCABLEDISCONNECTED, "ManuallyDisconnected");
                            
                        }
                        else if (newPCTransferViewModel.ContextStatus == CoreContextStatus.LosingConnectionInConnecting)
                        {
                            Logger.Debug("LosingConnection");

                        }
                        else if (newPCTransferViewModel.ContextStatus == CoreContextStatus.Connected)
                        {

                        }
                    }
                    else if (e.PropertyName == "LoadBackupSessionResult")
                    {
                        var response = newPCTransferViewModel.LoadBackupSessionResult;
                        // Only Cancel and Fail produce a message; any other result sends nothing.
                        if (response == ResultStatus.Cancel)
                        {
                            ServiceMain.namedPipeServerPort.SendMessage(
                                (int)NamedPipeMessageType.Message_SearchTransferSessionResult, "cancel");
                        }
                        else if (response == ResultStatus.Fail)
                        {
                            ServiceMain.namedPipeServerPort.SendMessage(
                                (int)NamedPipeMessageType.Message_SearchTransferSessionResult, "error");
                        }
                    }
                }
                // Runs after every property change, whatever its name, as long as the handler did
                // not throw first.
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
        /// Mapped drivers have finished.
        /// </summary>
        private void NewPCTransferViewModel_MappedDriversFinish(string arg)
        {
                ServiceMain.namedPipeServerPort.SendMessage(
                    (int)NamedPipeMessageType.Message_TRANSFERSOFTWAREFINISHED, string.Empty);
        }

        /// <summary>
        /// The base page is hidden before unhooking; any failure while unhooking is logged and not
        /// rethrown.
        /// </summary>
        public override void HidePage()
        {
            base.HidePage();

            try
            {
                var newPCTransferViewModel = this.DataContext as NewPCTransferExViewModel;
                if (newPCTransferViewModel != null)
                {
                    // The observer was set with = in ShowPage, so removing the same handler here
                    // leaves it empty.
                    newPCTransferViewModel.ResumeFailedTaskEventObserver -= OnResumeFailedTasks;
                    newPCTransferViewModel.PropertyChanged -= TransferViewModel_PropertyChanged;
                }

                ViewModelLocator.Messenger.UnRegisterUniqueMessageHandler<TransferItemEx>(this,
                  "Token_NewPCTransferViewModel_TransferringItem",
                  NewPCTransferViewModel_TransferringItem);
                ViewModelLocator.Messenger.UnRegisterUniqueMessageHandler<string>(this,
                  "Token_NewPCTransferViewModel_MappedDrivers_Finish",
                  NewPCTransferViewModel_MappedDriversFinish);


                // CancelAsync only sets CancellationPending; the polling loop stops at its next
                // condition check.
                if (RefreshProgressBarThread != null)
                {
                    RefreshProgressBarThread.CancelAsync();
                }

                // With RetrySession cleared, the next RefreshProgressBar chooses its loop from
                // IsCustomizeMigration alone.
                PublicData.Instance.RetrySession = false;
            }
            catch (Exception ex)
            {
                LogHelper.LogError(LogHelper.Logger, "An error ocurr when hiding transfer page: {0}", ex.Message);
            }

        }

        /// <summary>
        /// m_bFinished marks that Finished has been raised, m_hasRemoveOldPC that the old-PC
        /// removal has been requested, and m_bCanceledByUser that the cancel path has run; ShowPage
        /// resets all three.
        /// </summary>
        private bool m_bFinished = false;
        private bool m_hasRemoveOldPC = false;
        private bool m_bCanceledByUser = false;

        private void TaskDone()
        {
            try
            {
                if (m_bFinished)
                    return;
                m_bFinished = true;

                if (Finished != null)
                    Finished();
                Logger.Debug("TaskDone End");
            }
            catch (Exception ex)
            {
                LogHelper.LogError(LogHelper.Logger, "An error ocurr in task done of transfer page: {0}", ex.Message);
            }
        }

        private void StartTransfer()
        {
            var newPCTransferViewModel = this.DataContext as NewPCTransferExViewModel;
            if (newPCTransferViewModel == null)
                return;

            // The stopwatch starts only after the start command has been issued, so rate estimates
            // count from here.
            newPCTransferViewModel.StartMigrationCommand.Execute(null);
            stopwatch.Start();
        }

        private BackgroundWorker RefreshProgressBarThread;

        /// <summary>
        /// Stops the progress worker without unhooking events, unlike HidePage.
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
            var newPCTransferViewModel = this.DataContext as NewPCTransferExViewModel;
            if (newPCTransferViewModel == null)
                return;

            newPCTransferViewModel.PauseDownloadCommand.Execute(null);
        }

        public void CancelTransfer()
        {
            // The saved session is dropped before the view model is checked, so it is discarded
            // even when DataContext is not the expected view model.
            BackupSessionHelper.DropSession(PublicData.Instance.LastBackupSession);
            var newPCTransferViewModel = this.DataContext as NewPCTransferExViewModel;
            if (newPCTransferViewModel == null)
                return;

            newPCTransferViewModel.CancelDownloadCommand.Execute(null);
        }

        public void ResumeTransfer()
        {

            var newPCTransferViewModel = this.DataContext as NewPCTransferExViewModel;
            if (newPCTransferViewModel == null)
                return;
            newPCTransferViewModel.ResumeDownloadCommand.Execute(null);
        }

        private void RefreshRecentFilesInfo()
        {
            var newPCTransferViewModel = this.DataContext as NewPCTransferExViewModel;
            if (newPCTransferViewModel == null)
                return;

            long transferredSize = 0;
            long totalSize = 0;
            // Unlike filesListForUI, this sums every recent-file entry, checked or not.
            foreach (var file in newPCTransferViewModel.RecentFilesMgr.RecentFiles)
            {
                transferredSize += file.TransferredSize;
                totalSize += file.TotalSize;
            }

             conv.Convert(transferredSize, null, null, null).ToString();

             conv.Convert(totalSize, null, null, null).ToString();

        }

        private void SettingsTransferFinish()
        {
            var vm = ViewModelLocator.NewPCTransferEx;
            // Sends the full settings collection, not only the checked items held in
            // settingsListForUI.
            ServiceMain.namedPipeServerPort.SendMessage(
                (int)NamedPipeMessageType.Message_TRANSFERSYSSETTINGSRESULT,
                vm.SystemSettings.SystemSettings
                );


        }
        private void FilesTransferFinish()
        {
            // The message sends -1 when every file succeeded, otherwise the failure count.
            ResultStatus response = ResultStatus.Success;
            int failCount = 0;
            // For example, if 2 of 10 files are not all successful, the message carries 2; if none
            // fail it carries -1.
            foreach (var file in ViewModelLocator.NewPCTransferEx.RecentFilesMgr.RecentFiles)
            {
                if (!file.IsAllSuccessful)
                {
                    failCount += 1;
                    response = ResultStatus.Fail;
                }
            }
            ServiceMain.namedPipeServerPort.SendMessage(
                (int)NamedPipeMessageType.Message_RECENTFILESTRANSFERRESULT,
                (response == ResultStatus.Success)?(-1):failCount);
        }


        /// <summary>
        /// Always sends -1, the value FilesTransferFinish uses when everything succeeded.
        /// </summary>
        private void SysFolderFilesTransferFinished()
        {
            ServiceMain.namedPipeServerPort.SendMessage(
                (int)NamedPipeMessageType.Message_TRANSFERRECENTFILESRESULT, -1);
        }
        private void SelectedRecentFilesTransferFinished()
        {
            ServiceMain.namedPipeServerPort.SendMessage(
                (int)NamedPipeMessageType.Message_TRANSFERRECENTDOCSRESULT, -1);
        }
        private void cancelButton_Click()
        {
            // Set first so that later Canceled status changes cannot enter this path again.
            m_bCanceledByUser = true;
            // Both result messages go out before the view model is disconnected and reset, so the
            // client gets results even for a cancelled run.
            SettingsTransferFinish();

            FilesTransferFinish();

            var newPCTransferViewModel = this.DataContext as NewPCTransferExViewModel;
            if (newPCTransferViewModel != null)
            {
                // Commands run in this order: disconnect, reset the modules, then cancel.
                newPCTransferViewModel.DisconnectCommand.Execute(null);
                newPCTransferViewModel.ResetModulesCommand.Execute(null);
                newPCTransferViewModel.CancelCommand.Execute(null);
            }
        }

        private void RefreshProgressBar()
        {
            // A new worker is created on each call and kept in the field, so Reset, HidePage and
            // the loops all act on the latest one.
            RefreshProgressBarThread = new BackgroundWorker();
            RefreshProgressBarThread.WorkerSupportsCancellation = true;
            // Customized migrations and retried sessions use one combined byte total; fast
            // migration reports system folders and recent files separately.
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

        private void RefreshFilesProgressBar(object sender, DoWorkEventArgs e)
        {
            // The loop reads the worker through the field so it sees the CancellationPending set
            // by Reset or HidePage.
            var backgroundWorker = RefreshProgressBarThread;

            double percentage = 0;
            double progress = 0;
            // Sent as-is until the first rate can be computed.
            long remainingTime = long.MaxValue;
            long transferredSize;
            long transferredSinceLastTick = 0;
            do
            {
                // Start resumes rather than resets, so with the Stop below, Elapsed accumulates
                // across ticks.
                if (!stopwatch.IsRunning)
                    stopwatch.Start();

                transferredSize = 0;
                long totalSize = 0;
                foreach (var file in filesListForUI)
                {
                    transferredSize += file.TransferredSize;
                    totalSize += file.TotalSize;
                }

                // Until any byte has moved, the stopwatch is reset so timing starts at the first
                // transferred byte; continue jumps to the loop condition without sleeping or
                // sending.
                if (transferredSize == 0)
                {
                    stopwatch.Reset();
                    continue;
                }

                Thread.Sleep(500);
                //calculate the speed
                stopwatch.Stop();
                // Rate and remaining time are recomputed only when the byte count changed;
                // otherwise the previous values are sent again.
                if (transferredSize != transferredSinceLastTick)
                {
                    if (stopwatch.Elapsed.TotalSeconds != 0)
                        percentage = transferredSize / stopwatch.Elapsed.TotalSeconds;
                    else
                        percentage = 0;
                    transferredSinceLastTick = transferredSize;
                    // With a total of 10,000,000 bytes and the rate above, (10,000,000 -
                    // 4,000,000) / 500,000 gives 12 seconds; a zero rate gives 0.
                    remainingTime = percentage != 0 ? (long)((totalSize - transferredSize) / percentage) : 0;
                }
                if (totalSize != 0)
                    progress = transferredSize / totalSize;
                else
                    progress = 0;
                //set progress                  
                String temp = string.Format("{0}|{1}|{2}|{3}", transferredSize, totalSize, remainingTime, percentage);
                ServiceMain.namedPipeServerPort.SendMessage(
                    (int)NamedPipeMessageType.Message_TransferFile_Progress, temp);
                sendTransferingFileName();
            }
            while (!backgroundWorker.CancellationPending && progress < 1.0);
        }


        private void RefreshSystemFolderFilesAndRecentFilesProgress(object sender, DoWorkEventArgs e)
        {
            // The same five categories the property handler treats as system folder files.
            CoreCategoryType[] settingsTypes = {
              CoreCategoryType.RootFiles,
              CoreCategoryType.MyDocuments,
              CoreCategoryType.MyPictures,
              CoreCategoryType.MyMusic,
              CoreCategoryType.MyVideos,
          };

            var backgroundWorker = RefreshProgressBarThread;


            double progressRecentFiles = 0;
            double progressSystemFolders = 0;
            // With neither fast-migration category chosen, nothing is reported and the worker ends
            // at once.
            if (!PublicData.Instance.RecentFilesChosenInFastMigration && !PublicData.Instance.SystemFolderFilesChosenInFastMigration)
            {
                return;
            }
            do
            {

                // system folders' files transffering
                long transferredSizeSystemFolderFiles = 0;
                long totalSizeSystemFolderFiles = 0;
                // recent files and recent documents' files transffering
                long transferredSizeRecentFiles = 0;
                long totalSizeRecentFiles = 0;
                foreach (var file in filesListForUI)
                {
                    // system folder files
                    if (settingsTypes.Any(type => file.Category == type))
                    {
                        // When system folders were not chosen, their bytes count toward the
                        // recent-files totals instead.
                        if (PublicData.Instance.SystemFolderFilesChosenInFastMigration)
                        {
                            transferredSizeSystemFolderFiles += file.TransferredSize;
                            totalSizeSystemFolderFiles += file.TotalSize;
                        }
                        else
                        {
                            transferredSizeRecentFiles += file.TransferredSize;
                            totalSizeRecentFiles += file.TotalSize;
                        }
                    }
                    // recent files and recent documents' files
                    else if (file.Category == CoreCategoryType.SelectedRecentFiles)
                    {
                        // Selected recent files count only when recent files were chosen;
                        // otherwise they are ignored.
                        if (PublicData.Instance.RecentFilesChosenInFastMigration)
                        {
                            transferredSizeRecentFiles += file.TransferredSize;
                            totalSizeRecentFiles += file.TotalSize;
                        }
                    }

                }
                Thread.Sleep(500);
                if (PublicData.Instance.SystemFolderFilesChosenInFastMigration)
                {
                    if (totalSizeSystemFolderFiles == 0)
                        progressSystemFolders = 0;
                    else
                        progressSystemFolders = (double)transferredSizeSystemFolderFiles / (double)totalSizeSystemFolderFiles;
                    // Only "transferred|total" is sent here, without rate or remaining time.
                    string temp_system = string.Format("{0}|{1}", transferredSizeSystemFolderFiles, totalSizeSystemFolderFiles);
                    ServiceMain.namedPipeServerPort.SendMessage(
                        (int)NamedPipeMessageType.Message_TransferFileInSystemFolder_Progress, temp_system);
                }
                if (PublicData.Instance.RecentFilesChosenInFastMigration)
                {
                    if (totalSizeRecentFiles == 0)
                        progressRecentFiles = 0;
                    else
                        progressRecentFiles = transferredSizeRecentFiles / totalSizeRecentFiles;
                    string temp_recent = string.Format("{0}|{1}", transferredSizeRecentFiles, totalSizeRecentFiles);
                    ServiceMain.namedPipeServerPort.SendMessage(
                        (int)NamedPipeMessageType.Message_TransferRecentFiles_Progress, temp_recent);
                }
                sendTransferingFileName();
            }
            // The loop runs until cancelled or until every chosen category reaches 1.0; an
            // unchosen category never keeps it going.
            while (!backgroundWorker.CancellationPending &&
                    ((PublicData.Instance.SystemFolderFilesChosenInFastMigration && progressSystemFolders < 1.0)
                                    || (PublicData.Instance.RecentFilesChosenInFastMigration && progressRecentFiles < 1.0)));
        }

        /// <summary>
        /// Called on every tick, so the same file name can be sent many times while it is in
        /// progress.
        /// </summary>
        private void sendTransferingFileName()
        {
            var newPCTransferViewModel = this.DataContext as NewPCTransferExViewModel;
            if (newPCTransferViewModel != null)
                if (newPCTransferViewModel.RecentFilesMgr.TransferringItem.TransferringItem != null)
                {
                    string name = newPCTransferViewModel.RecentFilesMgr.TransferringItem.TransferringItem.Name;
                    ServiceMain.namedPipeServerPort.SendMessage(
                        (int)NamedPipeMessageType.Message_Transfer_TransferringFile, name);

                }
        }


        public void OnUserChooseToRecoverBackupSessionCmd(object args)
        {
            var param = args as string;
            // Only the exact string "recover" restores the session; null or any other value drops
            // it and cleans temporary files.
            if (param != null && param == "recover")
            {
                if (PublicData.Instance.LastBackupSession != null)
                {
                    // Restores the saved migration mode and category choices that
                    // RefreshProgressBar and its loops later read.
                    PublicData.Instance.IsCustomizeMigration = PublicData.Instance.LastBackupSession.IsCustomizeMigration;
                    PublicData.Instance.RecentFilesChosenInFastMigration = PublicData.Instance.LastBackupSession.RecentFilesChosenInFastMigration;
                    PublicData.Instance.SystemFolderFilesChosenInFastMigration = PublicData.Instance.LastBackupSession.SystemFolderFilesChosenInFastMigration;
                    // ShowPage checks IsRecover to send the recovered category state to the
                    // client.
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
            // Cleared first, so a failed or cancelled search leaves no stale session behind.
            PublicData.Instance.LastBackupSession = null;
            if (sendResponseDirectly)
            {
                // Answers at once with a Cancel result, which the callback sends as an empty
                // string, without starting a search.
                OnBackupSessionFoundCallBack(ResultStatus.Cancel, null);
                return;
            }
            // test whether the sessionService is using another item, if it is, we need cancel it.
            if (PublicData.Instance.CanCancelUpdateItemState)
            {
                TransferSessionBackupService.Instance.CancelUpdateOperationAsync();
            }
            else
            {
                PublicData.Instance.CanCancelUpdateItemState = true;
            }

            TransferSessionBackupService.Instance.SearchBackupSessionHeaderAsync(
                    OnBackupSessionFoundCallBack);

        }

        protected void OnBackupSessionFoundCallBack(ResultStatus resultStatus,
            BackupSessionInfo backupSessionInfo)
        {
            // A result counts as found only with Success, a non-null info object and a non-null
            // SessionId.
            if (resultStatus == ResultStatus.Success
                && backupSessionInfo != null
                && backupSessionInfo.SessionId != null)
            {
                LogHelper.LogInfo("Search backup session feed backup with successful result");
                PublicData.Instance.LastBackupSession = backupSessionInfo;

                // The session is serialized to JSON for the client; data ?? "" sends an empty
                // string if serialization returns null.
                string data = JsonHelper.ToJson(backupSessionInfo);

                ServiceMain.namedPipeServerPort.SendMessage(
                (int)NamedPipeMessageType.Toast_SearchBackupSessionResult, 
                data ?? "");
            }
            else
            {
                LogHelper.LogInfo("Search backup session feed backup with failed result");
                // Failures, cancellations and empty results all reach the client as the same empty
                // string.
                ServiceMain.namedPipeServerPort.SendMessage(
                    (int)NamedPipeMessageType.Toast_SearchBackupSessionResult, "");
            }
        }
    }
}

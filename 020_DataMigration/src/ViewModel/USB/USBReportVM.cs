/*
 * Holds the transfer report shown after a USB transfer. The constructor subscribes to the shared
 * named-pipe client, and each GetReportSuccess message is parsed into a ReportModel, but only when
 * its IsBackup flag fits this instance's IsRestoreVM role. Failed files can be checked one at a
 * time or all at once through the tri-state FailedAllChecked. RetryCmd sends the IDs of the
 * checked failed files back over the pipe, and MigrateMore sends a MigrateMoreData request.
 */
using DataMigration.Helper;
using DataMigration.Model;
using DataMigration.Model.USB;
using DataMigration.Utilities;
using DataMigration.Utilities.Helper;
using DMigration.NamedPipeProtocol;
using GalaSoft.MvvmLight.Command;
using MigrationPipe;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace DataMigration.ViewModel.USB
{
    class USBReportVM : INotifyPropertyChanged
    {
        private ReportModel _report;

        /// <summary>
        /// Set to true on the instance that shows restore reports; InitReport uses it to choose
        /// which reports to accept.
        /// </summary>
        public bool IsRestoreVM = false;
        #region INotifyPropertyChanged and Action
        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(string prop)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(prop));
            }
        }
        public event Action LoadReportComplete;
        #endregion

        #region Properties
        public ReportModel Report
        {
            get
            {
                return _report ?? (_report = new ReportModel());
            }
            set
            {
                _report = value;
                OnPropertyChanged("Report");
                OnPropertyChanged("FailedAllChecked");
                OnPropertyChanged("CanRetry");
            }
        }

        #endregion

        #region LoadReportCompleteNofity
        /// <summary>
        /// 是否加载了树的数据
        /// </summary>
        public bool IsLoaded;

        #endregion

        #region constructor
        public USBReportVM()
        {
            // Removing before adding avoids a duplicate subscription; every instance receives each
            // report message and filters it in InitReport.
            PublicData.Instance.namedPipeClient.OnReceiveMessage -= NamedPipeClient_OnReceiveMessage;
            PublicData.Instance.namedPipeClient.OnReceiveMessage += NamedPipeClient_OnReceiveMessage;
        }
        #endregion

        #region
        void NamedPipeClient_OnReceiveMessage(int type, object message)
        {
            TransDataType TransType = (TransDataType)type;
            switch (TransType)
            {
                case TransDataType.GetReportSuccess:
                    string str = (string)message;
                    InitReport(str);
                    break;
                default:
                    break;
            }
        }

        private void InitReport(string message)
        {
            try
            {
                LogHelper.Logger.Info("UI received report");
                USBTransferReport report = JsonHelper.FromJson<USBTransferReport>(message);
                LogHelper.Logger.Info("UI parse report complete");

                if (report == null)
                {
                    return;
                }

                // A restore view (IsRestoreVM true) accepts only reports with IsBackup false, and
                // a backup view accepts only reports with IsBackup true.
                if (IsRestoreVM == report.IsBackup)
                {
                    return;
                }

                ReportModel rm = new ReportModel((report.Files));
                rm.TotolSeconds = report.TotalSeconds;
                rm.USBFolder = report.RootFolderPath;
                rm.IsBackup = report.IsBackup;
                Report = rm;

                if (LoadReportComplete != null)
                {
                    LoadReportComplete();
                }
                // Set only after the LoadReportComplete listeners have run.
                IsLoaded = true;
            }
            catch (Exception ex)
            {
                LogHelper.Logger.Error("USBReportVM:InitReport Exception: {0}", ex.Message);
            }
        }
        #endregion

        #region Checked Failed Files

        private bool? _failedAllChecked = false;
        /// <summary>
        /// Computed on every read: false when there are no failures or none are checked, true when
        /// all FailedCount are checked, and null for a mix, so 2 of 5 checked gives null. Assigning
        /// null is ignored, and true or false is copied to every failed file.
        /// </summary>
        public bool? FailedAllChecked
        {
            get
            {

                if (Report.FailedFiles == null || Report.FailedCount == 0)
                {
                    return false;
                }
                int checkedFailedFilesCount = Report.FailedFiles.Count(p => p.IsChecked == true);
                if (checkedFailedFilesCount == 0)
                {
                    return false;
                }
                else if (checkedFailedFilesCount == Report.FailedCount)
                {
                    return true;
                }
                else
                {
                    return null;
                }
            }
            set
            {
                if (value == null)
                {
                    return;
                }

                foreach (var item in Report.FailedFiles)
                {
                    item.IsChecked = value.Value;
                }
                OnPropertyChanged("FailedAllChecked");
                OnPropertyChanged("CanRetry");
            }
        }
        #endregion

        #region Retry Commands
        private RelayCommand _retryCmd;
        public RelayCommand RetryCmd
        {
            get
            {
                return _retryCmd ?? (_retryCmd = new RelayCommand(Retry, CanRetry));
            }
        }

        /// <summary>
        /// Sends only the IDs of checked failed files; through RetryCmd it runs only when CanRetry
        /// allows it.
        /// </summary>
        public void Retry()
        {
            List<string> rptItems = new List<string>();
            foreach (var item in Report.FailedFiles)
            {
                if (item.IsChecked == true)
                {
                    rptItems.Add(item.ID);
                }
            }
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.RetryFailedFiles, rptItems);
        }

        /// <summary>
        /// True only when there is at least one failure and FailedAllChecked is true or null, that
        /// is, when at least one failed file is checked.
        /// </summary>
        public bool CanRetry()
        {
            if (Report.FailedCount > 0)
            {
                if (FailedAllChecked != false)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }
        #endregion


        #region MigrationMoreCommands
        public void MigrateMore()
        {
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.MigrateMoreData, null);
        }

        #endregion

        #region NotifyProperty

        /// <summary>
        /// FailedAllChecked is computed, so it sends no notice when a single failed file's check
        /// changes; this method raises the notice for that case.
        /// </summary>
        public void NotifyFailedAllChecked()
        {
            OnPropertyChanged("FailedAllChecked");
        }

        public void NotifyCanRetry()
        {
            OnPropertyChanged("CanRetry");
        }

        #endregion
    }
}

using DataMigration.Model;
using DataMigration.Utilities;
using DataMigration.Utilities.Helper;
using DMigration.NamedPipeProtocol;
using GalaSoft.MvvmLight;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace DataMigration.ViewModel
{
    /// <summary>
    /// The LAN transfer report on the new PC (DataContext of NewPCTransferResultDetailPage).
    /// ShowPage tells the service the result page is shown (it builds the report then) and asks
    /// for the report (TRANSDATA_GET_TRANSFERREPORT_DETAIL_REQUEST); the
    /// service answers with TransferReportFragment blocks of at most 5000 items, successes first,
    /// then failures, and a last empty block with IsEndPackage (and IsFromRetrySession). The items
    /// are added to SuccessFileReports / FailedFileReports on the UI thread, and loadFinish is
    /// raised after the end block. Failed items can be checked for a retry (GetRetryItems).
    /// </summary>
    public class NewPCReportDetailViewModel : ViewModelBase
    {
        private static readonly CoreCategoryType[] SettingCategories =
        {
            CoreCategoryType.MySetting, CoreCategoryType.AppSetting, CoreCategoryType.MachineSetting
        };

        private bool _reportFromRetrySession;
        private bool _showSuccessReport = true;
        private bool _listening;

        public event Action loadFinish;

        public ObservableCollection<ui_FileTransferReportItem> SuccessFileReports { get; } = new ObservableCollection<ui_FileTransferReportItem>();

        public ObservableCollection<ui_FileTransferReportItem> FailedFileReports { get; } = new ObservableCollection<ui_FileTransferReportItem>();

        /// <summary>Failed items that are settings rather than files.</summary>
        public int FailSettingsCount
        {
            get { return FailedFileReports.Count(i => SettingCategories.Contains(i.Category)); }
        }

        /// <summary>Whether the report is that of a retry session (from the end block).</summary>
        public bool ReportFromRetrySession
        {
            get { return _reportFromRetrySession; }
            set { Set(() => ReportFromRetrySession, ref _reportFromRetrySession, value); }
        }

        /// <summary>True while the success list is shown, false for the failed list.</summary>
        public bool ShowSuccessReport
        {
            get { return _showSuccessReport; }
            set { Set(() => ShowSuccessReport, ref _showSuccessReport, value); }
        }

        /// <summary>
        /// The header check box of the failed list: true when all failed items are checked, false
        /// when none (or no failures), null for a mix. Setting true or false applies to all.
        /// </summary>
        public bool? FailedAllChecked
        {
            get
            {
                int count = FailedFileReports.Count(i => i.IsChecked);
                if (count == 0) return false;
                if (count == FailedFileReports.Count) return true;
                return null;
            }
            set
            {
                if (value == null)
                {
                    return;
                }
                foreach (ui_FileTransferReportItem item in FailedFileReports)
                {
                    item.IsChecked = value.Value;
                }
                NotifyFailedAllChecked();
                NotifyCanRetry();
            }
        }

        /// <summary>At least one failed item is checked.</summary>
        public bool CanRetry
        {
            get { return FailedFileReports.Any(i => i.IsChecked); }
        }

        public void ShowPage()
        {
            Clear();
            if (!_listening)
            {
                PublicData.Instance.namedPipeClient.OnReceiveMessage += OnReceiveMessage;
                _listening = true;
            }
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.Data_PageStateChanged, "NewPCTransferResultPage_Show");
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.TRANSDATA_GET_TRANSFERREPORT_DETAIL_REQUEST, string.Empty);
        }

        public void HidePage()
        {
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.Data_PageStateChanged, "NewPCTransferResultPage_Hide");
            PublicData.Instance.namedPipeClient.OnReceiveMessage -= OnReceiveMessage;
            _listening = false;
        }

        public void Clear()
        {
            OnUI(() =>
            {
                SuccessFileReports.Clear();
                FailedFileReports.Clear();
                ReportFromRetrySession = false;
                ShowSuccessReport = true;
                NotifyFailedAllChecked();
                NotifyCanRetry();
            });
        }

        /// <summary>The checked failed items as (category, id), for the retry session.</summary>
        public List<MigrationTool.Transfer.Helper.Tuple<CoreCategoryType, string>> GetRetryItems()
        {
            return FailedFileReports.Where(i => i.IsChecked)
                .Select(i => new MigrationTool.Transfer.Helper.Tuple<CoreCategoryType, string>(i.Category, i.ID))
                .ToList();
        }

        public void OnShowSuccessReportCmd()
        {
            ShowSuccessReport = true;
        }

        public void OnShowFailedReportCmd()
        {
            ShowSuccessReport = false;
        }

        public void NotifyFailedAllChecked()
        {
            RaisePropertyChanged(() => FailedAllChecked);
        }

        public void NotifyCanRetry()
        {
            RaisePropertyChanged(() => CanRetry);
        }

        private void OnReceiveMessage(int type, object args)
        {
            if ((TransDataType)type != TransDataType.TRANSDATA_GET_TRANSFERREPORT_DETAIL_REPLY || args == null)
            {
                return;
            }
            TransferReportFragment fragment;
            try
            {
                fragment = JsonHelper.FromJson<TransferReportFragment>(args.ToString());
            }
            catch (Exception ex)
            {
                LogHelper.LogError("NewPCReportDetailViewModel: bad report block: {0}", ex.Message);
                return;
            }
            if (fragment == null)
            {
                return;
            }

            List<ui_FileTransferReportItem> items = (fragment.FileItems ?? new List<FileTransferReportItem>())
                .Where(i => i != null)
                .Select(i => new ui_FileTransferReportItem(i, fragment.IsSuccess))
                .ToList();
            OnUI(() =>
            {
                ObservableCollection<ui_FileTransferReportItem> target = fragment.IsSuccess ? SuccessFileReports : FailedFileReports;
                foreach (ui_FileTransferReportItem item in items)
                {
                    target.Add(item);
                }
                if (fragment.IsEndPackage)
                {
                    ReportFromRetrySession = fragment.IsFromRetrySession == true;
                    NotifyFailedAllChecked();
                    NotifyCanRetry();
                }
            });
            if (fragment.IsEndPackage)
            {
                loadFinish?.Invoke();
            }
        }

        private static void OnUI(Action action)
        {
            Application app = Application.Current;
            if (app != null && !app.Dispatcher.CheckAccess())
            {
                app.Dispatcher.Invoke(action);
            }
            else
            {
                action();
            }
        }
    }
}

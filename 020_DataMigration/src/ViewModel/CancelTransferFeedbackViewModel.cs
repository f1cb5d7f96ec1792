using DataMigration.Model;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System;
using System.Text;

namespace DataMigration.ViewModel
{
    /// <summary>
    /// Why the user cancels a transfer (CancelTransferFeedbackDlg): the chosen reason
    /// (FeedbackContent, "Others" for the free text in OtherReason), sent as a metrics event
    /// when the cancel is confirmed. IsExitApp and IsEncrypt tell the dialog which wording to
    /// show (closing the app, an encrypted USB backup). A singleton.
    /// </summary>
    public class CancelTransferFeedbackViewModel : ViewModelBase
    {
        private static readonly object _lock = new object();
        private static CancelTransferFeedbackViewModel _instance;

        private bool _isExitApp;
        private bool _isEncrypt;
        private string _feedbackContent = string.Empty;
        private string _otherReason = string.Empty;
        private RelayCommand _initData;
        private RelayCommand _sendFeedback;

        public static CancelTransferFeedbackViewModel GetInstance()
        {
            lock (_lock)
            {
                return _instance ?? (_instance = new CancelTransferFeedbackViewModel());
            }
        }

        public bool IsExitApp
        {
            get { return _isExitApp; }
            set { Set(() => IsExitApp, ref _isExitApp, value); }
        }

        public bool IsEncrypt
        {
            get { return _isEncrypt; }
            set { Set(() => IsEncrypt, ref _isEncrypt, value); }
        }

        /// <summary>The chosen reason; empty when none is chosen.</summary>
        public string FeedbackContent
        {
            get { return _feedbackContent; }
            set { Set(() => FeedbackContent, ref _feedbackContent, value); }
        }

        public string OtherReason
        {
            get { return _otherReason; }
            set { Set(() => OtherReason, ref _otherReason, value); }
        }

        public RelayCommand InitData
        {
            get
            {
                return _initData ?? (_initData = new RelayCommand(() =>
                {
                    FeedbackContent = string.Empty;
                    OtherReason = string.Empty;
                }));
            }
        }

        /// <summary>
        /// Sends "CancelTransferFeedback" with the reason and, for Others, the typed text in
        /// base64 (the text may hold the event format's separators).
        /// </summary>
        public RelayCommand SendFeedback
        {
            get
            {
                return _sendFeedback ?? (_sendFeedback = new RelayCommand(() =>
                {
                    string other = FeedbackContent == "Others" && !string.IsNullOrEmpty(OtherReason)
                        ? Convert.ToBase64String(Encoding.UTF8.GetBytes(OtherReason))
                        : string.Empty;
                    MetricsData.Instance.Send("CancelTransferFeedback", IsExitApp ? "Exit" : "Cancel", FeedbackContent ?? string.Empty, other);
                }));
            }
        }
    }
}

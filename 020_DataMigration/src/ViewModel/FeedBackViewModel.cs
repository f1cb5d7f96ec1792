/*
 * Keeps one shared instance of the feedback dialog's state: InitData resets the text, the address
 * and the validity, CheckIsVaildEmail decides validity from the trimmed address, and SendFeedback
 * reads that stored validity instead of checking again. CheckIsVaildEmail therefore has to run
 * after the last edit of Email and before sending. EmailTipsVisibility has no field; it is raised
 * whenever the validity changes.
 */
using DataMigration.Model;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;

namespace DataMigration.ViewModel
{
    /// <summary>
    /// The feedback dialog's text and optional e-mail (shown where RegisterHelper.IsShowEmail
    /// says so). CheckIsVaildEmail sets IsVaildEmail and EmailTipsVisibility (the warning under
    /// the box); an empty address is valid. SendFeedback sends the text and address as a metrics
    /// event, base64 encoded. A singleton.
    /// </summary>
    public class FeedBackViewModel : ViewModelBase
    {
        private static readonly object _lock = new object();
        private static FeedBackViewModel _instance;

        private bool _isShowEmail;
        private string _content = string.Empty;
        private string _email = string.Empty;
        /// <summary>
        /// It starts true, so an untouched empty box shows no warning.
        /// </summary>
        private bool _isVaildEmail = true;
        private RelayCommand _initData;
        private RelayCommand _sendFeedback;
        private RelayCommand _checkIsVaildEmail;

        public static FeedBackViewModel GetInstance()
        {
            lock (_lock)
            {
                // The lock keeps creation to one instance when several threads call; because every
                // caller shares it, InitData has to clear it for each new feedback.
                return _instance ?? (_instance = new FeedBackViewModel());
            }
        }

        public bool IsShowEmail
        {
            get { return _isShowEmail; }
            set { Set(() => IsShowEmail, ref _isShowEmail, value); }
        }

        public string Content
        {
            get { return _content; }
            set { Set(() => Content, ref _content, value); }
        }

        public string Email
        {
            get { return _email; }
            set { Set(() => Email, ref _email, value); }
        }

        public bool IsVaildEmail
        {
            get { return _isVaildEmail; }
            set
            {
                // Set returns true only on a real change; EmailTipsVisibility is computed, so
                // without this raise the warning would not update.
                if (Set(() => IsVaildEmail, ref _isVaildEmail, value))
                {
                    RaisePropertyChanged(() => EmailTipsVisibility);
                }
            }
        }

        public Visibility EmailTipsVisibility
        {
            get { return IsVaildEmail ? Visibility.Collapsed : Visibility.Visible; }
        }

        public RelayCommand InitData
        {
            get
            {
                return _initData ?? (_initData = new RelayCommand(() =>
                {
                    Content = string.Empty;
                    Email = string.Empty;
                    IsVaildEmail = true;
                }));
            }
        }

        public RelayCommand CheckIsVaildEmail
        {
            get
            {
                return _checkIsVaildEmail ?? (_checkIsVaildEmail = new RelayCommand(() =>
                {
                    string email = (Email ?? string.Empty).Trim();
                    IsVaildEmail = email.Length == 0 || Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
                }));
            }
        }

        /// <summary>
        /// "UserFeedback" with the text and (when shown and valid) the address.
        /// </summary>
        public RelayCommand SendFeedback
        {
            get
            {
                return _sendFeedback ?? (_sendFeedback = new RelayCommand(() =>
                {
                    // The trim here matches the one in the check, so the address sent is the one
                    // that was validated.
                    string email = IsShowEmail && IsVaildEmail ? (Email ?? string.Empty).Trim() : string.Empty;
                    MetricsData.Instance.Send("UserFeedback", "Pages.FeedBackDlg", ToBase64(Content), ToBase64(email));
                }));
            }
        }

        private static string ToBase64(string text)
        {
            // Null or empty becomes "" rather than a base64 string; "hi" becomes "aGk=".
            return string.IsNullOrEmpty(text) ? string.Empty : Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }
    }
}

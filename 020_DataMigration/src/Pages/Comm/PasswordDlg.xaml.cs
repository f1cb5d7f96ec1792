/*
 * Asks for the password of an encrypted USB backup before it is restored. The key is derived as
 * the backup derived it (USBFileChooseVM.GenerateKey: PBKDF2 of the UTF-8 password with the
 * backup's salt, 131072 rounds, 32 bytes, Base64) and checked by the service against the backup's
 * database: Data_CheckPassword "key|backup folder", answered by Data_CheckPassword_Return
 * "true"/"false". A correct key is handed to the service for the restore (StartDecrypt with key and
 * salt) and the dialog closes with true; a wrong one shows the error and stays open. Cancel or the
 * window's close gives false.
 */
using CommonModel.Models;
using DataMigration.Helper;
using DataMigration.Model;
using DataMigration.Utilities;
using DataMigration.Utilities.Helper;
using DMigration.NamedPipeProtocol;
using MigrationPipe;
using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Input;

namespace DataMigration.Pages.Comm
{
    /// <summary>
    /// PasswordDlg.xaml 的交互逻辑
    /// </summary>
    public partial class PasswordDlg : Window
    {
        private readonly string folderName;
        private readonly string driveName;
        private readonly string salt;

        /// <summary>The key sent for checking; kept until the answer arrives.</summary>
        private string pendingKey;

        public PasswordDlg(string folderName, string driveName, string salt)
        {
            this.folderName = folderName;
            this.driveName = driveName;
            this.salt = salt;
            InitializeComponent();
            TipsText.Text = Properties.Resources.PWDlg_Tips;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            PublicData.Instance.namedPipeClient.OnReceiveMessage += namedPipeClient_CallBackTOUI;
            if (Owner is MainWindow)
            {
                (Owner as MainWindow).showFloatLayer(true);
            }
            PasswordInput.Focus();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            PublicData.Instance.namedPipeClient.OnReceiveMessage -= namedPipeClient_CallBackTOUI;
            pendingKey = null;
            if (Owner is MainWindow)
            {
                (Owner as MainWindow).showFloatLayer(false);
            }
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                this.DragMove();
        }

        private void PasswordInput_PasswordChanged(object sender, RoutedEventArgs e)
        {
            ErrorText.Visibility = Visibility.Collapsed;
            btnOk.IsEnabled = PasswordInput.Password.Length > 0 && pendingKey == null;
        }

        private void PasswordInput_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && btnOk.IsEnabled)
                btnOk_Click(btnOk, null);
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            string password = PasswordInput.Password;
            if (string.IsNullOrEmpty(password))
                return;

            btnOk.IsEnabled = false;
            PasswordInput.IsEnabled = false;
            ErrorText.Visibility = Visibility.Collapsed;
            WaitText.Visibility = Visibility.Visible;

            string taskFolder = Path.Combine(driveName ?? string.Empty, folderName ?? string.Empty);
            // 131072 PBKDF2 rounds take a moment, so the key is derived off the UI thread.
            Thread worker = new Thread(() =>
            {
                string key = DeriveKey(password, salt);
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (string.IsNullOrEmpty(key))
                    {
                        ShowWrongPassword();
                        return;
                    }
                    pendingKey = key;
                    PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.Data_CheckPassword, key + "|" + taskFolder);
                }));
            })
            { IsBackground = true };
            worker.Start();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private void namedPipeClient_CallBackTOUI(int type, object args)
        {
            if ((TransDataType)type != TransDataType.Data_CheckPassword_Return)
                return;

            Dispatcher.BeginInvoke(new Action(() =>
            {
                string key = pendingKey;
                if (key == null)
                    return;
                pendingKey = null;

                if (string.Equals(args?.ToString(), "true", StringComparison.OrdinalIgnoreCase))
                {
                    PublicData.Instance.namedPipeClient.SendMessage(PipeMsgType.StartDecrypt, new EncryptKeyInfo() { Salt = salt, Key = key });
                    this.DialogResult = true;
                }
                else
                {
                    ShowWrongPassword();
                }
            }));
        }

        private void ShowWrongPassword()
        {
            WaitText.Visibility = Visibility.Collapsed;
            ErrorText.Visibility = Visibility.Visible;
            PasswordInput.IsEnabled = true;
            PasswordInput.Clear();
            PasswordInput.Focus();
        }

        /// <summary>
        /// The backup's key for this password and the Base64 salt the backup keeps, as
        /// USBFileChooseVM derives it. Empty on a bad salt.
        /// </summary>
        private static string DeriveKey(string password, string salt)
        {
            try
            {
                return WebRfc2898DeriveBytes.DeriveKey(password, Convert.FromBase64String(salt ?? string.Empty));
            }
            catch (Exception ex)
            {
                LogHelper.LogDebug("cannot derive the backup key: {0}", ex.Message);
                return string.Empty;
            }
        }
    }
}

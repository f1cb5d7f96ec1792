/*
 * Backs the USB file-choice step. It composes a tree of selectable items, a space check and
 * settings. USBMigrateCmd is created once and is enabled by CanUSBMigrate when any root item or
 * the app settings is fully or partly checked. When run, USBMigrate works on a background thread.
 * It derives an encryption key from the re-entered password with a fresh random salt. It then
 * sends the key info, the settings and the selected item IDs over the named pipe, in that order.
 */
using DataMigration.Helper;
using DataMigration.Model;
using DataMigration.Model.USB;
using CommonModel.Models;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;

using DataMigration.Utilities;
using DataMigration.Utilities.Helper;

using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;
using DMigration.NamedPipeProtocol;
using System.Threading;

namespace DataMigration.ViewModel.USB
{
    class USBFileChooseVM
    {
        private RelayCommand _usbMigrateCmd;

        public TreeSelectVM TreeVM { get; set; }
        public CheckSpaceVM CheckVM { get; set; }
        public SettingsVM SettingVM { get; set; }

        public USBFileChooseVM()
        {
            TreeVM = new TreeSelectVM();
            CheckVM = new CheckSpaceVM();
            SettingVM = new SettingsVM();
        }

        public RelayCommand USBMigrateCmd
        {
            get
            {
                // The command is created lazily on first access. CanUSBMigrate is its can-execute
                // check.
                return _usbMigrateCmd ?? (_usbMigrateCmd = new RelayCommand(USBMigrate, CanUSBMigrate));
            }
        }

        /// <summary>
        /// USBMigrate
        /// </summary>
        public void USBMigrate()
        {
            // Marking the thread as background means it does not keep the process alive when the
            // app exits.
            Thread usbCopyThread = new Thread(() =>
            {
                //For security consider, generate random key and salt.
                string srcKey = String.Empty;
                string encryKey = String.Empty;
                string salt = String.Empty;
                // Without a password, or if key generation fails, the key and salt stay empty and
                // are sent that way.
                if (TreeVM.ReEnterPassword != null)
                {
                    string psw = SecureStringHelper.GetPlainStringFromSecureString(TreeVM.ReEnterPassword);
                    if (!String.IsNullOrEmpty(psw))
                    {
                        if (GenerateKey(psw, ref srcKey, ref salt))
                        {
                            encryKey = srcKey;
                        }
                    }
                    // The plain-text password is destroyed whether or not key generation
                    // succeeded.
                    SecureStringHelper.DestroyPlainString(psw);
                }
                EncryptKeyInfo keyInfo = new EncryptKeyInfo
                {
                    Salt = salt,
                    Key = encryKey
                };
                // The key info goes first, then the settings, then the selected item IDs.
                PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.SetEncryptKey, keyInfo);
                PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.SetUnifiedSettings, SettingVM.GetSettings());
                List<string> selectItemIds = TreeVM.GetCheckdItemIds();

                PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.SetSelectItemIds, selectItemIds);
            })
            { IsBackground = true };
            usbCopyThread.Start();

        }

        /// <summary>
        /// Generate key for Encrypt/Decrypt, including the following steps:
        /// 1. Generate random salt bytes
        /// 2. Compbine the salt bytes and password to generate real encrypt key
        /// </summary>
        /// <param name="srcKey">input password</param>
        /// <param name="key">[ref]encrypt key which generate by salt + password</param>
        /// <param name="salt">[ref]salt string</param>
        /// <returns></returns>
        bool GenerateKey(string srcKey, ref string key, ref string salt)
        {
            bool bRet = false;
            try
            {
                // 生成随机盐
                byte[] bSalt = new byte[16];

                using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
                {
                    rng.GetBytes(bSalt);
                }

                // The derived key depends on both the password and the salt, so the salt is
                // returned with the key and travels in EncryptKeyInfo.
                key = WebRfc2898DeriveBytes.DeriveKey(srcKey, bSalt);
                // The 16-byte salt becomes 24 characters.
                salt = Convert.ToBase64String(bSalt);
                bRet = true;
            }
            catch (Exception ex)
            {
                // Failure leaves key unchanged if derivation threw, and salt is assigned only
                // after key. The caller uses the key only when the result is true.
                bRet = false;
                LogHelper.LogDebug("cannot generate encrypt key: {0}", ex.Message);
            }
            return bRet;
        }

        /// <summary>
        /// Method CanUSBMigrate
        /// </summary>
        public bool CanUSBMigrate()
        {
            // RootItems
            foreach (TreeViewFileItem item in TreeVM.Roots)
            {
                // A null IsChecked is the indeterminate, partly checked state, and it counts as a
                // selection. For example, a root with some children checked enables the command.
                if (item.IsChecked == true || item.IsChecked == null)
                {
                    return true;
                }
            }

            bool? appChecked = SettingVM.IsAllChecked;
            // Apps count the same way: all checked (true) or some checked (null) enables
            // migration.
            if (appChecked == true || appChecked == null)
            {
                return true;
            }

            // Nothing is fully or partly selected in the tree or the app settings, so the command
            // stays disabled.
            return false;
        }

    }
}

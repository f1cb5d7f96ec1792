using System;
using System.Collections.Generic;
using System.Windows;
using CommonModel.Models;
using DataMigration.Model.USB;
using DataMigration.Pages;
using DataMigration.Utilities;
using DataMigration.NamedPipeProtocol;
using DMigration.NamedPipeProtocol;
using EvvoVik.View.Container;
using MigrationPipe;
using NativeWifi;

namespace DataMigration.Model
{
    /// <summary>
    /// The client's shared state: the pipe to the service, the current session, the choices the
    /// user made on the way (PC role, peer, migration mode) and the pairing metrics bookkeeping.
    /// </summary>
    public class PublicData
    {
        private static readonly PublicData instance = new PublicData();

        public static PublicData Instance
        {
            get { return instance; }
        }

        private PublicData()
        {
        }

        /// <summary>The pipe to the background service, made at the client's start.</summary>
        public NamedPipeByteClient namedPipeClient { get; set; }

        public ClientSession CurrentSession { get; set; }

        /// <summary>The ID account the user signed in with; null when signed out.</summary>
        public LoginResult LoginResult { get; set; }

        public bool IsLoggedIn
        {
            get { return LoginResult != null; }
        }

        public MIGRATE_MODE PCType { get; set; }
        public MIGRATE_PEER_TYPE PeerType { get; set; }
        public TransferStatuses TransferStatus { get; set; }

        /// <summary>Closing the main window skips the close confirmation.</summary>
        public bool ExitDirectly { get; set; }
        public bool IsLaunchedFromFRE { get; set; }
        public bool IsConnected { get; set; }
        public bool HasCancelledSearching { get; set; }
        public bool Scanned { get; set; }
        public string OldPcUserName { get; set; }
        public DateTime startMigrationTime { get; set; }
        public bool isRetryForMetrics { get; set; }

        public bool IsDropboxLoggedIn { get; set; }
        public bool IsDropboxRecovery { get; set; }
        public bool HasDropboxInstallActionDone { get; set; }

        public bool IsEncryptedUSBTransfer { get; set; }
        public bool IsUsbBackupEncrypt { get; set; }
        public USBDeviceInfo currentSelectedUSBDeviceInfo { get; set; }
        public USBTransferSession unfinishedUSBTransferSession { get; set; }

        private WlanClientHelper wlan;
        private bool wlanTried;

        /// <summary>
        /// The wireless client, made on first use; null when the machine has no WLAN service
        /// (callers then fall back to the network interfaces).
        /// </summary>
        public WlanClientHelper WLAN
        {
            get
            {
                if (!wlanTried)
                {
                    wlanTried = true;
                    try
                    {
                        wlan = new WlanClientHelper();
                    }
                    catch (Exception e)
                    {
                        LogHelper.LogWarn("WLAN client not available: " + e.Message);
                    }
                }
                return wlan;
            }
        }

        // Pairing metrics: the event names, what was last reported, and the result keys.
        public bool? PairingResult { get; set; }
        public string NewPCPaired_EventName = "NewPCPaired";
        public string New_PairingResult_EventName = "New_PairingResult";
        public int New_PairingResult_ReportStatus { get; set; }
        public string New_Pairing_LastResult { get; set; }
        public string PinPairPage_Drop_EventName = "PinPairPage_Drop";
        public int PinPairPage_Drop_ReportStatus { get; set; }
        public string PinPairDrop_LastResult { get; set; }
        public string USBEncrypt_EventName = "USBEncrypt";

        /// <summary>How long (ms) the user stays on the PIN page before that counts as a drop.</summary>
        public int stayed_time = 60000;

        public string cannot_find_oldpc_byudp_logined_lenovoid = "cannot_find_oldpc_byudp_logined_lenovoid";
        public string cannot_find_oldpc_byudp_no_login_lenovoid = "cannot_find_oldpc_byudp_no_login_lenovoid";
        public string lenovoid_oldpc_offline = "lenovoid_oldpc_offline";
        public string lenovoid_received_pincode_error = "lenovoid_received_pincode_error";
        public string lenovoid_timeout_getoldpc = "lenovoid_timeout_getoldpc";
        public string udp_received_pincode_error = "udp_received_pincode_error";
        public string enter_pincode_page_but_never_finish_input_pincode = "enter_pincode_page_but_never_finish_input_pincode";
        public string finish_input_pincode_start_pairing = "finish_input_pincode_start_pairing";
        public string pairing_connect_failed = "pairing_connect_failed";
        public string pairing_connect_succeed = "pairing_connect_succeed";
        public string connect_failed = "connect_failed";
        public string clicked_lesspin = "clicked_lesspin";
        public string clicked_nopin = "clicked_nopin";
        public string noclick_lesspin = "noclick_lesspin";
        public string noclick_nopin_stayed = "noclick_nopin_stayed";
        public string noclick_nopin_notstayed = "noclick_nopin_notstayed";
        public string pinpairdrop_others = "pinpairdrop_others";
        public string complete_backup = "complete_backup";
        public string complete_restore = "complete_restore";
        public string start_restore = "start_restore";
        public string decrypt_failed_singleflow = "decrypt_failed_singleflow";

        /// <summary>An Ok message box.</summary>
        public static bool? MessageBox(string content, Window owner, string caption = null, List<PCMsgDlg> dialogCollection = null,
            string imgSourceName = null, bool showCloseBtn = false)
        {
            return MessageBox(content, MsgDialogType.Ok, owner, caption, dialogCollection, imgSourceName, showCloseBtn);
        }

        /// <summary>
        /// Opens a PCMsgDlg over owner (whose float layer the dialog switches on while open) and
        /// waits for it. While open, the dialog is in dialogCollection, so the page can close it
        /// when it leaves.
        /// </summary>
        public static bool? MessageBox(string content, MsgDialogType type, Window owner, string caption = null, List<PCMsgDlg> dialogCollection = null,
            string imgSourceName = null, bool showCloseBtn = false)
        {
            PCMsgDlg dlg = string.IsNullOrEmpty(imgSourceName)
                ? new PCMsgDlg(content, type, caption, showCloseBtn)
                : new PCMsgDlg(content, imgSourceName, type, caption, showCloseBtn);
            if (owner != null && owner.IsLoaded)
            {
                dlg.Owner = owner;
            }
            dialogCollection?.Add(dlg);
            try
            {
                return dlg.ShowDialog();
            }
            finally
            {
                dialogCollection?.Remove(dlg);
            }
        }
    }
}

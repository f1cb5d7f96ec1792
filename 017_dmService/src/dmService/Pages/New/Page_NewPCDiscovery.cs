/*
 * Runs the service-side discovery page for the new PC and reports each discovery and connection
 * state to a UI process as named-pipe messages. ShowPage subscribes to the discovery view model's
 * error events and to property changes of the transfer view model set as DataContext. HidePage
 * removes those subscriptions, and Reset removes the property subscription and stops discovery.
 * When the connection status reaches DiscoverySucceed, the page stops searching, reports the
 * device, asks the old PC for its info and says whether the last backup session belongs to that
 * device. The shared isPageVisable flag decides whether a plain disconnect restarts the search.
 */
using DataMigration.Model;
using DataMigration.NamedPipeProtocol;
using DataMigration.Utilities;
using DataMigration.Utilities.Helper;
using DataMigration.ViewModel;
using DMigration.NamedPipeProtocol;
using MigrationTool.Discovery.Discovery;
using MigrationTool.Transfer.Core;
using NativeWifi;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;


namespace dmService.Pages.New
{
    class Page_NewPCDiscovery : Page_Base
    {
        /// <summary>
        /// Lazily created single instance, returned by Instance.
        /// </summary>
        static Page_NewPCDiscovery instance;
        /// <summary>
        /// Set true by ShowPage and false by HidePage and Reset. It is read only when the status
        /// becomes Disconnected, to decide whether a new search starts.
        /// </summary>
        private bool isPageVisable;
        public static Page_NewPCDiscovery Instance
        {
            get
            {
                // Double-checked creation: the outer test skips the lock once the instance exists,
                // and the inner test stops two racing threads from each creating one.
                if (instance == null)
                {
                    lock (locker)
                    {
                        if (instance == null)
                        {
                            instance = new Page_NewPCDiscovery();
                        }
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// Clears visibility, detaches the property handler and stops discovery. The discovery
        /// error events stay attached here; HidePage removes them.
        /// </summary>
        public void Reset()
        {
            isPageVisable = false;
            var viewmodel = this.DataContext as NewPCTransferExViewModel;
            if (viewmodel != null)
            {
                // Delegates built from the same method and target compare equal, so this newly
                // built handler still removes the one added in ShowPage.
                viewmodel.PropertyChanged -= new PropertyChangedEventHandler(TransferViewModel_PropertyChanged);
            }

            var discoverviewmodel = ViewModelLocator.Discover;
            if (discoverviewmodel != null)
            {
                discoverviewmodel.StopCommand.Execute(null);
            }
        }

        public Page_NewPCDiscovery()
        {
            // The handlers cast DataContext back to NewPCTransferExViewModel and do nothing when
            // the cast gives null.
            this.DataContext = ViewModelLocator.NewPCTransferEx;
        }

        public override void ShowPage()
        {
            //clear discovery
            CoreManager.Instance.SecureShareKeyForDiscovery = null;

            var discoverviewmodel = ViewModelLocator.Discover;
            if (discoverviewmodel != null)
            {
                // These additions pair with the removals in HidePage. Each handler just forwards
                // the event to the UI without a payload.
                discoverviewmodel.PinCodeError += DiscoverViewMode_PinCodeError;
                discoverviewmodel.CannotFindOldPC += DiscoverViewMode_CannotFindOldPC;
                discoverviewmodel.ProtocolIncompatible += DiscoverViewMode_ProtocolIncompatible;
            }
           

            // Set before the try, so the page counts as visible even if the steps below throw.
            isPageVisable = true;
            try
            {
                // A new ID in "N" format (32 hex digits, no hyphens) is made at each showing, and
                // again on each Disconnected while the page is visible.
                CoreLocalDevice.Instance.ID = Guid.NewGuid().ToString("N");

                var viewmodel = this.DataContext as NewPCTransferExViewModel;
                if (viewmodel != null)
                {
                    // Removing first keeps exactly one subscription when ShowPage runs more than
                    // once. Removing a handler that was never added has no effect.
                    viewmodel.PropertyChanged -= new PropertyChangedEventHandler(TransferViewModel_PropertyChanged);
                    viewmodel.PropertyChanged += new PropertyChangedEventHandler(TransferViewModel_PropertyChanged);
                }
            }
            catch (Exception e)
            {
                LogHelper.LogError(LogHelper.Logger, "An error occur when showing discovery Page :{0}", e.Message);
            }
        }

        private void DiscoverViewMode_ProtocolIncompatible()
        {
            ServiceMain.namedPipeServerPort.SendMessage((int)NDCommand.CMD_PageNewpc_ProtocolIncompatible, null);
        }

        private void DiscoverViewMode_CannotFindOldPC()
        {
            ServiceMain.namedPipeServerPort.SendMessage((int)NDCommand.CMD_PageDiscovery_CannotToFindOldPC, null);
        }

        private void DiscoverViewMode_PinCodeError()
        {
            ServiceMain.namedPipeServerPort.SendMessage((int)NDCommand.CMD_PageDiscovery_PinCodeError, null);
        }

        public override void HidePage()
        {
            var discoverviewmodel = ViewModelLocator.Discover;
            if (discoverviewmodel != null)
            {
                discoverviewmodel.PinCodeError -= DiscoverViewMode_PinCodeError;
                discoverviewmodel.CannotFindOldPC -= DiscoverViewMode_CannotFindOldPC;
                discoverviewmodel.ProtocolIncompatible -= DiscoverViewMode_ProtocolIncompatible;
            }
            // Clears the LAN peer list when the page hides.
            LANDiscovery.Instance.PeerIpListInfo = null;
            isPageVisable = false;
        }


        /// <summary>
        /// Reacts only to ContextStatus changes and maps each status to a connect-status string for
        /// the UI. Statuses not named here send nothing.
        /// </summary>
        private void TransferViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            NewPCTransferExViewModel viewmodel = this.DataContext as NewPCTransferExViewModel;
            if (viewmodel == null) return;

            if (e.PropertyName == "ContextStatus")
            {
                Page_NewPCDiscovery.Logger.Debug("NewPCDiscoveryPage>>>ContextStatus changed:" + viewmodel.ContextStatus);
                //Connected
                if (viewmodel.ContextStatus == CoreContextStatus.DiscoverySucceed)
                {
                    var discoverviewmodel = ViewModelLocator.Discover;
                    if (discoverviewmodel != null)
                    {
                        // A peer has been found, so discovery is stopped before the connected
                        // state is reported.
                        discoverviewmodel.StopCommand.Execute(null);
                    }

                    // For example, a target named "OLD-PC" gives "Connected, OLD-PC". This message
                    // is sent first, then the PC info request, then the backup session check.
                    namePipeSend(string.Format("Connected, {0}", viewmodel.TargetDevice.Name));
                    SendNewPCInfoToOldPC();
                    ValidateBackupSession();
                }
                //Connecting
                else if (viewmodel.ContextStatus == CoreContextStatus.Waitting)
                {
                    var discoverviewmodel = ViewModelLocator.Discover;
                    if (discoverviewmodel != null)
                    {
                        discoverviewmodel.StopCommand.Execute(null);
                    }
                    namePipeSend("Connecting");
                }
                //Failed
                else if (viewmodel.ContextStatus == CoreContextStatus.Failed
                    || viewmodel.ContextStatus == CoreContextStatus.DiscoverFailed
                    || viewmodel.ContextStatus == CoreContextStatus.HandshakeFailed)
                {
                    if (ViewModelLocator.Discover != null)
                    {
                        // Blocks the calling thread for two seconds before reporting failure, but
                        // only when a discovery view model exists.
                        Thread.Sleep(2 * 1000);
                    }

                    namePipeSend("Failed");
                }

                else if (viewmodel.ContextStatus == CoreContextStatus.Disconnected)
                {
                    // The search restarts with a new device ID only while the page is shown.
                    // "Disconnected" is sent either way.
                    if (isPageVisable)
                    {
                        CoreLocalDevice.Instance.ID = Guid.NewGuid().ToString("N");
                        StartSearch();
                    }
                    namePipeSend("Disconnected");
                }
                else if (viewmodel.ContextStatus == CoreContextStatus.ManuallyDisconnected)
                {
                    namePipeSend("ManuallyDisconnected");
                }
            }
        }

        /// <summary>
        /// Sends "user|model|OS version" to the UI under the PCInfo command itself, not PCInfo + 1.
        /// </summary>
        private void SendNewPCInfoToUI()
        {
            ServiceMain.namedPipeServerPort.SendMessage((int)(NDCommand.CMD_NameSpace_PCInfo), string.Format("{0}|{1}|{2}", System.Environment.UserName, ComputerSystemHelper.GetModel(), ComputerSystemHelper.GetOS_Version()));
        }

        private void SendNewPCInfoToOldPC()
        {
            NewPCTransferExViewModel viewModel = ViewModelLocator.NewPCTransferEx;
            string pcInfoStr = string.Format("{0}|{1}|{2}", System.Environment.UserName, ComputerSystemHelper.GetModel(), ComputerSystemHelper.GetOS_Version());
            // The callback is set before the command runs, so the old PC's reply reaches
            // PCInfoEvent.
            viewModel.PCInfoHandle = PCInfoEvent;
            viewModel.SendPCInfoCommand.Execute(pcInfoStr);
        }
        /// <summary>
        /// The raw reply goes to the UI under PCInfo + 1 before it is parsed. A metric is sent only
        /// if the '|'-separated reply has at least 7 fields and field 4 is "1". Example:
        /// "u|M|OS|v|1|5180|A" splits into 7 fields, field 4 is "1", and the report gets OldModel
        /// "M" and OldWifiFrequency "5180".
        /// </summary>
        private void PCInfoEvent(string obj)
        {
            ServiceMain.namedPipeServerPort.SendMessage((int)(NDCommand.CMD_NameSpace_PCInfo) + 1, obj);
            string[] pcInfoList = obj.ToString().Split(new char[] { '|' });
            if (pcInfoList.Length >= 7)
            {
                // Stays 0 when there is no current Wi-Fi info.
                long wifiFrequency = 0;
                WifiInfo wifiInfo = WifiHelper.GetCurrentWifiInfo();
                if (wifiInfo != null)
                {
                    wifiFrequency = wifiInfo.Frequency;
                }
                if (pcInfoList[4].Trim() == "1")
                {
                    Dictionary<string, string> value = new Dictionary<string, string>();
                    value.Add(MetricCollection.KeyName.INComings.ToString(), "NewPCGetOldPCInfo");
                    value.Add(MetricCollection.KeyName.SuccessCount.ToString(), "1");
                    value.Add(MetricCollection.KeyName.Version.ToString(), JsonConvert.SerializeObject(new
                    {
                        OldModel = pcInfoList[1],
                        OldOS = pcInfoList[2],
                        OldVersion = pcInfoList[3],
                        OldWifiFrequency = pcInfoList[5],
                        OldAdapter = pcInfoList[6],
                        NewWifiFrequency = wifiFrequency.ToString(),
                        NewAdapter = WifiHelper.GetAdapterDescription()
                    }));
                    value.Add(MetricCollection.KeyName.ResultKey.ToString(), "success");
                    MetricCollection.Instance.EventReport(MetricCollection.EventNames.DataTransferCount.ToString(), value, false);
                }

            }
        }

        /// <summary>
        /// Every connect-status string goes under ConnectStatus + 1.
        /// </summary>
        private void namePipeSend(string connectStatus)
        {
            ServiceMain.namedPipeServerPort.SendMessage((int)(NDCommand.CMD_NameSpace_ConnectStatus) + 1, connectStatus);
        }

        /// <summary>
        /// Reports "matched" when the last backup session is recoverable and its owner equals the
        /// target device's serial number. It reports "unmatched" for a recoverable session with
        /// another owner. It reports "skip" when there is no recoverable session or no target
        /// device. Without a view model it only logs and sends nothing.
        /// </summary>
        private void ValidateBackupSession()
        {
            NewPCTransferExViewModel viewmodel = ViewModelLocator.NewPCTransferEx;
            if (viewmodel != null)
            {

                // TargetDevice is dereferenced here without a check, so it must be set once
                // DiscoverySucceed is reached.
                var Local = viewmodel.TargetDevice.Device;
                if (Local != null)
                {
                    BackupSessionInfo bsi = PublicData.Instance.LastBackupSession;
                    if (bsi != null && bsi.IsRecover)
                    {
                        if (bsi.SessionOwnner == Local.DeviceSN)
                        {
                            ServiceMain.namedPipeServerPort.SendMessage((int)(NDCommand.CMD_NameSpace_ValidateBackupSession) + 1, "matched");
                        }
                        else
                        {
                            ServiceMain.namedPipeServerPort.SendMessage((int)(NDCommand.CMD_NameSpace_ValidateBackupSession) + 1, "unmatched");
                        }
                    }
                    else
                    {
                        ServiceMain.namedPipeServerPort.SendMessage((int)(NDCommand.CMD_NameSpace_ValidateBackupSession) + 1, "skip");
                    }
                }
                else
                {
                    ServiceMain.namedPipeServerPort.SendMessage((int)(NDCommand.CMD_NameSpace_ValidateBackupSession) + 1, "skip");
                }

            }
            else
            {
                LogHelper.LogError(Logger, "transferViewModel can not be null");
            }
        }

        /// <summary>
        /// The UI's answer to an unmatched session. "retry" disconnects from the current PC and
        /// searches again; any other value drops the last backup session.
        /// </summary>
        public void OnBackupSessionUnmatchedTargetMachineResponse(object args)
        {
            if (args.ToString() == "retry")
            {
                NewPCTransferExViewModel viewmodel = ViewModelLocator.NewPCTransferEx;
                if (viewmodel != null)
                {
                    viewmodel.DisconnectCommand.Execute(null);
                }

                // Runs even when there is no transfer view model to disconnect.
                StartSearch();
            }
            else
            {
                BackupSessionHelper.DropSession(PublicData.Instance.LastBackupSession);
            }
        }

        public void OnStopSearch()
        {
            var discoverviewmodel = ViewModelLocator.Discover;
            if (discoverviewmodel != null)
            {
                discoverviewmodel.StopCommand.Execute(null);
            }
        }

        public void StartSearch()
        {
            var discoverviewmodel = ViewModelLocator.Discover;
            if (discoverviewmodel != null)
            {
                // Starts discovery with the argument true; the same call is used after a
                // disconnect and on retry.
                discoverviewmodel.StartSearchCommand.Execute(true);
            }
        }

        public void IgnoreProtocolCheckOnce()
        {
            var discoverviewmodel = ViewModelLocator.Discover;
            if (discoverviewmodel != null)
            {
                // Passes true to the discovery view model's one-time protocol check bypass.
                discoverviewmodel.IgnoreProtocolCheckOnceCommand.Execute(true);
            }
        }

        public void RecordCloudDiscovery()
        {
            // IsCloudDiscovery is nullable, and no metric is sent while it has no value. True is
            // reported as "cloud" and false as "broadcast".
            if (ViewModelLocator.Discover.IsCloudDiscovery != null)
            {
                var DiscoverResult = ((bool)(ViewModelLocator.Discover.IsCloudDiscovery)) ? "cloud" : "broadcast";
                Dictionary<string, string> value = new Dictionary<string, string>();
                // Uses the same metric event and key layout as the old-PC info report, with
                // "DiscoverMethod" as the incoming name.
                value.Add(MetricCollection.KeyName.INComings.ToString(), "DiscoverMethod");
                value.Add(MetricCollection.KeyName.SuccessCount.ToString(), "1");
                value.Add(MetricCollection.KeyName.Version.ToString(), DiscoverResult);
                value.Add(MetricCollection.KeyName.ResultKey.ToString(), "success");
                MetricCollection.Instance.EventReport(MetricCollection.EventNames.DataTransferCount.ToString(), value, false);
            }
        }

    }
}

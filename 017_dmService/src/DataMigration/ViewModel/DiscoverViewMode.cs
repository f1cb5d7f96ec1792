/*
 * Drives LAN peer discovery for a migration screen: commands start broadcasting or searching on
 * the shared LANDiscovery instance, and a stop command ends both. While searching, device status
 * events keep the bindable Devices list in step with peers that appear or go away, and each change
 * may hand a device to the new-PC transfer view model to connect. Discovery error signals are
 * re-raised as this class's own events, and the peer-found result is latched in IsCloudDiscovery.
 * Stop should follow a search so the handlers that StartSearch attached are removed and the list
 * is emptied.
 */
using DataMigration.Model;
using DataMigration.Utilities;
using DataMigration.Utilities.Helper;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using MigrationTool.Discovery.Discovery;
using MigrationTool.Transfer.Core;
using NLog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace DataMigration.ViewModel
{
    public class DiscoverViewMode : ViewModelBase
    {
        #region properties
        /// <summary>
        /// Backing list for Devices; OnDeviceStatusChanged adds and removes entries, and Stop
        /// clears it.
        /// </summary>
        private ObservableCollection<DeviceInfo> m_Devices;
        /// <summary>
        /// Null means no peer-found result has been recorded since the last reset; see the
        /// IsCloudDiscovery setter.
        /// </summary>
        private bool? _isCloudDiscovery = null;
        /// <summary>
        /// Guards every read and write of _isCloudDiscovery.
        /// </summary>
        private readonly object _checkCloudDiscoveryLock = new object();
        #endregion

        #region initialize

        public DiscoverViewMode(IMessenger messenger)
            : base(messenger)
        {
            m_Devices = new ObservableCollection<DeviceInfo>();

            // Both start commands pass their bool argument as the second argument to
            // LANDiscovery.Init; only StartSearchCommand attaches the device and error handlers.
            this.StartBroadcastCommand = new RelayCommand<bool>(StartBroadcast, false);
            this.StartSearchCommand = new RelayCommand<bool>(StartSearch, false);
            this.StopCommand = new RelayCommand(Stop, false);
            this.IgnoreProtocolCheckOnceCommand = new RelayCommand(IgnoreProtocolCheckOnce);
        }

        public override void Cleanup()
        {
        }
        #endregion

        #region Methods

        public ObservableCollection<DeviceInfo> Devices
        {
            get { return m_Devices; }
            set
            {
                m_Devices = value;
                RaisePropertyChanged(() => Devices);
            }
        }
        public bool? IsCloudDiscovery
        {
            get
            {
                lock (_checkCloudDiscoveryLock)
                {
                    return _isCloudDiscovery;
                }
            }
            set
            {
                lock (_checkCloudDiscoveryLock)
                {
                    // Latches the first non-null value: once the flag is true or false, later
                    // non-null writes are ignored until null is written. Example: writing null and
                    // then true gives true; a later false is dropped; writing null resets it so
                    // the next result is kept.
                    if (_isCloudDiscovery == null || value == null)
                    {
                        _isCloudDiscovery = value;
                    }
                }
            }
        }


        public RelayCommand<bool> StartBroadcastCommand { get; private set; }
        public RelayCommand<bool> StartSearchCommand { get; private set; }
        public RelayCommand IgnoreProtocolCheckOnceCommand { get; private set; }

        public RelayCommand StopCommand { get; set; }
        #endregion

        #region Action/Event

        /// <summary>
        /// These three are re-raised from the matching LANDiscovery events once StartSearch has
        /// subscribed; none of them carries data.
        /// </summary>
        public event Action PinCodeError;
        public event Action CannotFindOldPC;
        public event Action ProtocolIncompatible;


        /// <summary>
        /// Start Broadcast
        /// </summary>
        private void StartBroadcast(bool isNewComputer)
        {
            LANDiscovery landis = LANDiscovery.Instance;
            // Init receives the same identifier string that StartSearch uses, and it runs before
            // broadcasting and listening begin.
            landis.Init("LDM_9D1C1645-88B4-4961-89E6-438D4915DD97", isNewComputer);
            landis.StartBroadcast();
            landis.StartListen();
        }
        /// <summary>
        /// Start Search
        /// </summary>
        private void StartSearch(bool isNewComputer)
        {
            LANDiscovery landis = LANDiscovery.Instance;
            // Each step builds a new delegate instance; removal still matches because delegates to
            // the same method on the same target compare equal.
            landis.PinCodeError -= new Action(Discovery_PinCodeError);
            landis.PinCodeError += new Action(Discovery_PinCodeError);
            landis.CannotFindOldPC -= new Action(Discovery_CannotFindOldPC);
            landis.CannotFindOldPC += new Action(Discovery_CannotFindOldPC);
            landis.ProtocolIncompatible -= new Action(Discovery_ProtocolIncompatible);
            landis.ProtocolIncompatible += new Action(Discovery_ProtocolIncompatible);
            landis.Init("LDM_9D1C1645-88B4-4961-89E6-438D4915DD97", isNewComputer);
            // Removing before adding keeps one handler even when search is started more than once
            // on the shared LANDiscovery instance. The three error handlers above use the same step.
            landis.DeviceStatusChanged -= new Action<CoreDevice, CoreDeviceStatus>(OnDeviceStatusChanged);
            landis.DeviceStatusChanged += new Action<CoreDevice, CoreDeviceStatus>(OnDeviceStatusChanged);
            // PeerFoundInList uses the same remove-then-add step. Stop unsubscribes it.
            landis.PeerFoundInList -= new Action<bool>(OnPeerFoundInList);
            landis.PeerFoundInList += new Action<bool>(OnPeerFoundInList);

            // Resets the cloud-discovery flag so the next PeerFoundInList result can be recorded.
            // This runs before StartSearch, so a result raised during that call is kept.
            IsCloudDiscovery = null;
            landis.StartListen();
            landis.StartSearch();

        }

        private void Discovery_CannotFindOldPC()
        {
            CannotFindOldPC?.Invoke();
        }

        private void Discovery_PinCodeError()
        {
            PinCodeError?.Invoke();
        }

        private void Discovery_ProtocolIncompatible()
        {
            ProtocolIncompatible?.Invoke();
        }

        /// <summary>
        /// Receives each PeerFoundInList result; the setter keeps only the first one after
        /// StartSearch resets the flag.
        /// </summary>
        private void OnPeerFoundInList(bool found)
        {
            IsCloudDiscovery = found;
        }

        private void Stop()
        {
            LANDiscovery landis = LANDiscovery.Instance;
            // Stops all three activities whether or not a start command ran, then detaches the
            // five handlers StartSearch attached so a later search starts fresh.
            landis.StopBroadcasting();
            landis.StopSearching();
            landis.StopListening();

            landis.CannotFindOldPC -= new Action(Discovery_CannotFindOldPC);
            landis.DeviceStatusChanged -= new Action<CoreDevice, CoreDeviceStatus>(OnDeviceStatusChanged);
            landis.PinCodeError -= new Action(Discovery_PinCodeError);
            landis.ProtocolIncompatible -= new Action(Discovery_ProtocolIncompatible);
            landis.PeerFoundInList -= new Action<bool>(OnPeerFoundInList);
            // Empties the list so devices from this session are not shown when a new search
            // starts.
            Devices.Clear();
        }

        private void IgnoreProtocolCheckOnce()
        {
            LANDiscovery.Instance.IgnoreProtocolCheckOnce();
        }

        private void OnFindAnotherPC()
        {

            // Reports a NewPCClick metric with fixed values each time AutoConnect runs, before the
            // status check, so it is sent even when no connect is issued.
            MetricCollection.Instance.EventReport(MetricCollection.EventNames.NewPCClick.ToString()
                ,new Dictionary<string, string>
                {
                    { MetricCollection.KeyName.ClickType.ToString(), "FindOldPC" },
                    { MetricCollection.KeyName.ActionIndex.ToString(), "1" },
                    { MetricCollection.KeyName.Fail_Code.ToString(), "" },
                    { MetricCollection.KeyName.Device_Status.ToString(), "success" }
                }
                , false
            );
        }

        private void AutoConnect(DeviceInfo deviceInfo)
        {
            OnFindAnotherPC();
            NewPCTransferExViewModel newPC = ViewModelLocator.NewPCTransferEx;
            // Connects only when the new-PC view model is in one of these six states; in any other
            // state the device is left as it is and no connect is issued.
            if (newPC.ContextStatus == DMigration.NamedPipeProtocol.CoreContextStatus.Undefined
                || newPC.ContextStatus == DMigration.NamedPipeProtocol.CoreContextStatus.SelectSources
                || newPC.ContextStatus == DMigration.NamedPipeProtocol.CoreContextStatus.Fail
                || newPC.ContextStatus == DMigration.NamedPipeProtocol.CoreContextStatus.Success
                || newPC.ContextStatus == DMigration.NamedPipeProtocol.CoreContextStatus.TransferCompleted
                || newPC.ContextStatus == DMigration.NamedPipeProtocol.CoreContextStatus.TransferError)
            {
                deviceInfo.Selected = true;
                newPC.ConnectCommand.Execute(deviceInfo);
            }
        }

        private void OnDeviceStatusChanged(CoreDevice device, CoreDeviceStatus status)
        {
            // A null device is ignored before logging, since its ID and Name are read below.
            if (device == null)
                return;

            Logger.Debug("New PC OnDeviceStatusChanged: DeviceID={0}, Name={1}, Status == {2}", device.ID, device.Name, status);

            DeviceInfo di = null;
            try
            {
                // First throws when no entry has this ID; the catch logs it and leaves di null, so
                // the device is treated as new. The Count check skips the lookup on an empty list.
                if (Devices.Count > 0)
                    di = Devices.First(x => x.Device.ID == device.ID);
            }
            catch (Exception e)
            {
                LogHelper.LogDebug(LogHelper.Logger, "An error ocurr in OnDeviceStatusChanged: {0}", e.Message);
            }
            // Example: an Available event for an unknown ID appends a new DeviceInfo and tries to
            // connect to it; a repeat event for the same ID reuses the existing entry.
            if (status == CoreDeviceStatus.Available)
            {
                if (di == null)
                {
                    di = new DeviceInfo(device);
                    Devices.Add(di);
                }
                AutoConnect(di);
            }
            else
            {
                // Any other status removes the device, then falls back to the first remaining
                // entry, if any, as the connect target. With devices A and B listed and A going
                // away, B is passed to AutoConnect.
                if (di != null)
                    Devices.Remove(di);
                if (Devices.Count() > 0)
                {
                    di = Devices[0];
                    AutoConnect(di);
                }
            }
        }
        #endregion

        /// <summary>
        /// Used for the status trace in OnDeviceStatusChanged; its catch block logs through
        /// LogHelper instead.
        /// </summary>
        private static readonly Logger Logger = NLog.LogManager.GetCurrentClassLogger();

    }
}

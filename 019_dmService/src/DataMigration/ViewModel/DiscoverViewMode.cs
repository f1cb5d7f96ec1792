/*
 * Drives LAN peer discovery through the shared LANDiscovery instance and keeps a bindable list of
 * found devices. Three relay commands start broadcasting, start searching, or stop both. Searching
 * subscribes OnDeviceStatusChanged, which adds a device on Broadcast status, removes it on any
 * other status, and then offers a device to the NewPCTransferEx view model's ConnectCommand. That
 * offer happens only when the transfer view model's context status allows a connection. Stop
 * unsubscribes the handler and clears the list, which ends one search session.
 */
using GalaSoft.MvvmLight;
using DMigration.NamedPipeProtocol;
using System.Collections.ObjectModel;
using System;
using System.Linq;
using GalaSoft.MvvmLight.Command;
using DataMigration.Model;
using MigrationTool.Discovery.Discovery;
using System.Diagnostics;
using MigrationTool.Transfer.Core;
using DataMigration.Utilities.Helper;
using System.Collections.Generic;
using DataMigration.Utilities;
using GalaSoft.MvvmLight.Messaging;
using NLog;

namespace DataMigration.ViewModel
{
    public class DiscoverViewMode : ViewModelBase
    {
        #region constructor

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Backing list for Devices. Only OnDeviceStatusChanged adds to or removes from it, and
        /// Stop empties it.
        /// </summary>
        ObservableCollection<DeviceInfo> m_Devices;

        public DiscoverViewMode(IMessenger messenger)
            : base(messenger)
        {
            m_Devices = new ObservableCollection<DeviceInfo>();

            StartBroadcastCommand = new RelayCommand(StartBroadcast);
            StartSearchCommand = new RelayCommand(StartSearch);
            StopCommand = new RelayCommand(Stop);
        }

        public override void Cleanup()
        {
        }

        #endregion

        #region presentation properties

        /// <summary>
        /// Sets and gets the Devices property.
        /// </summary>
        public ObservableCollection<DeviceInfo> Devices
        {
            get { return m_Devices; }
            set
            {
                m_Devices = value;
                RaisePropertyChanged("Devices");
            }
        }

        #endregion

        #region presentation commands

        public RelayCommand StartBroadcastCommand
        {
            get;
            private set;
        }

        public RelayCommand StartSearchCommand
        {
            get;
            private set;
        }

        public RelayCommand StopCommand
        {
            get;
            set;
        }

        private void StartBroadcast()
        {
            LANDiscovery d = LANDiscovery.Instance;
            // StartSearch passes this same identifier to Init, so broadcasting and searching are
            // set up with a matching value.
            d.Init("LDM_9D1C1645-88B4-4961-89E6-438D4915DD97");
            d.StartBroadcast();

            // No handler is subscribed on this path, so status changes update Devices only if
            // StartSearch has subscribed earlier.
            d.StartListen();
        }

        private void StartSearch()
        {
            LANDiscovery d = LANDiscovery.Instance;
            d.Init("LDM_9D1C1645-88B4-4961-89E6-438D4915DD97");

            // Subscribed here and removed in Stop; any earlier subscription is removed first so
            // repeated StartSearch calls keep a single handler.
            d.DeviceStatusChanged -= OnDeviceStatusChanged;
            d.DeviceStatusChanged += OnDeviceStatusChanged;
            d.StartListen();
            // Listening is started before searching, the same order StartBroadcast uses with
            // broadcasting.
            d.StartSearch();
        }

        private void Stop()
        {
            LANDiscovery d = LANDiscovery.Instance;

            // Both modes are stopped no matter which command started them.
            d.StopBroadcasting();
            d.StopSearching();
            d.DeviceStatusChanged -= OnDeviceStatusChanged;
            // The list is cleared after unsubscribing, so this handler cannot refill it from a
            // late event.
            Devices.Clear();
        }

        private void OnFindAnotherPC()
        {
            // Metric collection: need this action from metric demand document 1.2
            Dictionary<string, string> properties = new Dictionary<string, string>()
            {
                { MetricCollection.KeyName.MigrationMode.ToString(), "FindOldPC" },
                { MetricCollection.KeyName.MigrationDevice.ToString(), "1" },
                { MetricCollection.KeyName.MigrationAppCount.ToString(), "" },
                { MetricCollection.KeyName.Status.ToString(), "success" }
            };
            // Runs on every AutoConnect call, so the event is reported each time a device is
            // offered, even when the status check there skips connecting.
            MetricCollection.Instance.EventReport(MetricCollection.EventNames.FindAnotherPC.ToString(), properties, false);
        }

        private void AutoConnect(DeviceInfo deviceInfo)
        {
            OnFindAnotherPC();
            //NOTE: NewPCTransferExViewModel have better granularity to manage the connect action
            NewPCTransferExViewModel viewModel = ViewModelLocator.NewPCTransferEx;

            // A connection is attempted only when the transfer view model is ready, disconnected,
            // or its transfer has completed, been left incomplete, failed or stopped. In any other
            // status the device stays listed and is not connected.
            if ((viewModel.ContextStatus == CoreContextStatus.Ready) ||
                (viewModel.ContextStatus == CoreContextStatus.Disconnected) ||
                (viewModel.ContextStatus == CoreContextStatus.NewPCTransferComplete) ||
                 (viewModel.ContextStatus == CoreContextStatus.NewPCTransferIncomplete) ||
                   (viewModel.ContextStatus == CoreContextStatus.NewPCTransferFailed) ||
                   (viewModel.ContextStatus == CoreContextStatus.NewPCTransferStop)
                )
            {
                deviceInfo.Selected = true;
                viewModel.ConnectCommand.Execute(deviceInfo);
            }
        }

        private void OnDeviceStatusChanged(CoreDevice device, CoreDeviceStatus status)
        {
            // Events without a device are ignored before logging or any list change.
            if (device == null)
            {
                return;
            }

            Logger.Debug("New PC OnDeviceStatusChanged: DeviceID={0}, Name={1}, Status == {2}", device.ID, device.Name, status);

            DeviceInfo info = null;

            try
            {
                // Looks the device up by ID. First throws when nothing matches; the catch only
                // logs it, so info stays null and a Broadcast takes the add path.
                if (Devices.Count > 0)
                {
                    info = Devices.First(x => x.Device.ID == device.ID);
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogDebug(LogHelper.Logger, "An error ocurr in OnDeviceStatusChanged: {0}", ex.Message);
            }

            // For example, a first Broadcast for ID A adds A and offers it. A repeated Broadcast
            // for A reuses the existing entry, so no duplicate is added, and A is offered again.
            if (status == CoreDeviceStatus.Broadcast)
            {
                if (info == null)
                {
                    info = new DeviceInfo(device);
                    Devices.Add(info);
                }

                AutoConnect(info);
            }
            else
            {
                // Any non-Broadcast status removes the device if it is listed. If any devices
                // remain, the first one in the list is offered for connection instead.
                if (info != null)
                {
                    Devices.Remove(info);
                }

                if (Devices.Count() > 0)
                {
                    info = Devices[0];
                    AutoConnect(info);
                }
            }
        }
        #endregion
    }
}

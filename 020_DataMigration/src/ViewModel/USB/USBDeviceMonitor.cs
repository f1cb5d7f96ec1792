/*
 * Holds the app-wide list of USB devices, which is kept current through messages on the shared
 * named pipe client in PublicData. Init subscribes the callback before it asks for the device
 * list, so a reply that arrives quickly still reaches the handler. It then sends the
 * migrate-folders request. When a reply of type UpdateUSBInstalledList arrives, the callback
 * parses its JSON payload into a new list and replaces USBList. It then raises USBListUpdateEvent.
 * Callers get the single instance through Instance.
 */
using CommonModel.Models;
using DataMigration.Model;
using DataMigration.Utilities;
using DataMigration.Utilities.Helper;
using DMigration.NamedPipeProtocol;
using GalaSoft.MvvmLight;
using System;
using System.Collections.Generic;

namespace DataMigration.ViewModel.USB
{
    /// <summary>
    /// USBDeviceMonitor:
    /// In order to monitor USB swap event and other data, this viewmodel is kept as a singleton
    /// (Always keep valid);
    /// </summary>
    public class USBDeviceMonitor : ViewModelBase
    {
        /// <summary>
        /// Guards only the first creation of the singleton. After that, Instance reads the field
        /// without locking.
        /// </summary>
        private static readonly Object _instance_lock = new object();
        private static USBDeviceMonitor _instance;

        /// <summary>
        /// The lock is static, so all instances share it. It covers only reading and swapping the
        /// list reference, not changes to the list's contents.
        /// </summary>
        private static readonly Object _lock = new object();
        private List<USBDeviceInfo> _usb_list;
        public List<USBDeviceInfo> USBList
        {
            get
            {
                lock (_lock)
                {
                    return _usb_list;
                }
            }
            private set
            {
                lock (_lock)
                {
                    // MvvmLight's Set stores the value and raises PropertyChanged only when the
                    // reference differs.
                    Set(ref _usb_list, value);
                }
            }
        }

        public void Init()
        {
            //1. Register usb related callback event
            StartListenUSBEvent();
            //2. Send request for getting the list of installed USB drivers
            UpdateUSBList();

            //3. initialize the supported migrate folders.
            InitMigrateFolders();
        }

        #region [SingleInstance]
        public static USBDeviceMonitor Instance
        {
            get
            {
                // This is double-checked locking: the outer test skips the lock once the instance
                // exists, and the inner test stops two racing threads from each creating one.
                if (_instance == null)
                {
                    lock (_instance_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new USBDeviceMonitor();
                        }
                    }
                }
                return _instance;
            }
        }

        #endregion [SingleInstance]

        #region [OP]
        /// <summary>
        /// Listen USB driver changed event
        /// </summary>
        public void StartListenUSBEvent()
        {
            // Removing the handler before adding it means repeated calls leave at most one
            // subscription, so each message is handled once.
            PublicData.Instance.namedPipeClient.OnReceiveMessage -= USBEventCallback;
            PublicData.Instance.namedPipeClient.OnReceiveMessage += USBEventCallback;
        }

        /// <summary>
        /// StopListenUSBEvent
        /// </summary>
        public void StopListenUSBEvent()
        {
            PublicData.Instance.namedPipeClient.OnReceiveMessage -= USBEventCallback;
        }

        public void UpdateUSBList()
        {
            // This is a one-way request. The list arrives later through USBEventCallback, not as a
            // return value.
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.GetUSBInstalledList);
        }
        #endregion [OP]

        public void InitMigrateFolders()
        {
            PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.SetMigrateFolders);
        }

        #region [Callback] 
        /// <summary>
        /// USBEventCallback
        /// </summary>
        private void USBEventCallback(int type, object args)
        {
            TransDataType recvType = (TransDataType)type;
            switch (recvType)
            {
                case TransDataType.UpdateUSBInstalledList:

                    // Each update replaces the whole list with a new deserialized one rather than
                    // merging into it.
                    USBList = JsonHelper.FromJson<List<USBDeviceInfo>>(args.ToString());
                    // The event fires after the assignment, so handlers already see the new
                    // USBList.
                    USBListUpdateEvent?.Invoke();

                    break;
                // All other message types on the shared pipe are ignored here.
                default:break;
            }
        }
        public event Action USBListUpdateEvent;

        #endregion [Callback] 
    }
}

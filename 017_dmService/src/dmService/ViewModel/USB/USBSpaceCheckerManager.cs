/*
 * Forwards USB device notifications to the client over the service's named pipe once Init has
 * subscribed to USBDeviceManager. A device-list change sends USB_DEVICES_UPDATE_EVENT with no
 * payload, and a device selection sends USB_DEVICES_SELECT_EVENT carrying the device as JSON.
 */
using CommonModel.Models;
using DataMigration.Utilities;
using DataMigration.Utilities.Helper;
using DMigration.NamedPipeProtocol;
using NLog;
using System;

namespace dmService.ViewModel.USB
{
    public class USBSpaceCheckerManager
    {
        private static USBSpaceCheckerManager _instance;
        private static readonly object _instance_lock = new object();
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public static USBSpaceCheckerManager Instance
        {
            get
            {
                // Double-checked locking: the outer test skips the lock after creation, and the
                // inner test stops two threads that both saw null from each building an instance.
                if (_instance == null)
                {
                    lock (_instance_lock)
                    {
                        if (_instance == null)
                            _instance = new USBSpaceCheckerManager();
                    }
                }

                return _instance;
            }
        }

        /// <summary>
        /// Each call adds another subscription, so calling Init twice sends every notification
        /// twice.
        /// </summary>
        public void Init()
        {
            USBDeviceManager.Instance.SelectUSBDeviceEvent += new Action<USBDeviceInfo>(Instance_SelectUSBDeviceEvent);
            USBDeviceManager.Instance.USBDevicesUpdateEvent += new Action(Instance_USBDevicesUpdateEvent);
        }

        void Instance_USBDevicesUpdateEvent()
        {
            ServiceMain.namedPipeServerPort.SendMessage(TransDataType.USB_DEVICES_UPDATE_EVENT, null);
        }

        void Instance_SelectUSBDeviceEvent(USBDeviceInfo obj)
        {
            ServiceMain.namedPipeServerPort.SendMessage(TransDataType.USB_DEVICES_SELECT_EVENT, obj.ToJson());
        }
}
}

/*
 * Wraps a CoreDevice for data binding and raises change notifications for its name, the device
 * itself and a selection flag.
 */
using System;

using GalaSoft.MvvmLight;

using MigrationTool.Transfer.Core;

namespace DataMigration.Model
{
    public class DeviceInfo : ObservableObject
    {
        private CoreDevice m_Device;               
        public DeviceInfo(CoreDevice device)
        {
            this.Device = device;
            
        }
       
        /// <summary>
        /// Setting a device also notifies Name, since Name is read straight from the device.
        /// </summary>
        public CoreDevice Device
        {
            get { return m_Device; }
            set
            {
                m_Device = value;
                RaisePropertyChanged("Name");
                RaisePropertyChanged("Device");
            }
        }

        /// <summary>
        /// Needs a non-null device, unlike IP, which falls back to an empty string.
        /// </summary>
        public string Name
        {
            get { return m_Device.Name; }
        }

        private Boolean _selected;
        public Boolean Selected
        {
            get
            {
                return _selected;
            }
            set
            {
                // Notifies only on an actual change, so assigning the same value raises nothing.
                if (_selected != value)
                {
                    _selected = value;
                    RaisePropertyChanged("Selected");
                }
            }
        }

        public string IP
        {
            get
            {
                if (Device != null)
                {
                    return Device.RemoteAddress;
                }
                return "";
            }
        }
    }

}

/*
 * Represents the machine this program runs on as a single CoreDevice instance created when the
 * type initialises. Its constructor fills in the name, the OS, a chassis-derived type and a model
 * read from WMI. It also sets the entry assembly's version and the disk-based serial number. ID
 * and Name are overridden to reject null or empty values and to raise DeviceInfoChanged only when
 * the stored value actually changes.
 */
using CommonModel;
using System;
using System.Management;
using System.Reflection;
using MigrationTool.Transfer.Helper;

namespace MigrationTool.Transfer.Core
{
    public class CoreLocalDevice : CoreDevice, IDisposable
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Created when the type initialises, so the WMI queries in the constructor run then. ID
        /// stays null until it is assigned.
        /// </summary>
        private static CoreLocalDevice instance = new CoreLocalDevice();

        private CoreLocalDevice()
        {
            // This goes through the Name override, so a null or empty default name throws here.
            // DeviceInfoChanged also fires, but nothing can have subscribed yet.
            Name = DeviceNameHelper.DeviceDefaultName;
            Status = CoreDeviceStatus.Online;
            OSType = "windows";
            OSVersion = Environment.OSVersion.Version.ToString();
            DeviceType = GetDeviceType();
            Model = GetDeviceModel();
            // GetEntryAssembly can return null, for example when called from unmanaged code;
            // Version then stays null.
            Assembly assembly = Assembly.GetEntryAssembly();
            if (assembly != null)
            {
                AssemblyName appName = assembly.GetName();
                if (appName != null)
                {
                    Version = appName.Version;
                }
            }
            DeviceSN = CoreDevice.GetLocalHDID();
        }

        public static CoreLocalDevice Instance
        {
            get { return instance; }
        }

        public void Dispose()
        {
        }


        public event EventHandler DeviceInfoChanged;

        public override string ID
        {
            get
            {
                return base.ID;
            }
            // The comparison ignores case, so changing only the casing of the ID neither stores it
            // nor raises the event.
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    throw new ArgumentNullException("value");
                }
                if (value.Equals(ID, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                base.ID = value;
                OnDeviceInfoChanged();
            }
        }

        public override string Name
        {
            get
            {
                return base.Name;
            }
            // Unlike ID, the name comparison is case-sensitive, so a rename that only changes
            // casing is stored and raises DeviceInfoChanged.
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    throw new ArgumentNullException("value");
                }
                if (value.Equals(Name))
                {
                    return;
                }
                base.Name = value;
                OnDeviceInfoChanged();
            }
        }


        public event Action<System.Net.IPAddress> WirelessIPAddressChanged;

        private static CoreDeviceType GetDeviceType()
        {
            // Takes the first chassis type listed by each Win32_SystemEnclosure instance; if
            // several instances exist, the last one wins. Only NotImplementedException is caught,
            // so other WMI errors propagate to the constructor.
            ChassisType chType = ChassisType.Unknown;
            // Where WMI is missing (Mono) the chassis stays unknown.
            try
            {
            using (ManagementClass mgmtClass = new ManagementClass("Win32_SystemEnclosure"))
            {
                foreach (ManagementObject mgmtObj in mgmtClass.GetInstances())
                {
                    ushort[] cabinets = (ushort[])mgmtObj["ChassisTypes"];
                    foreach (var cabinet in cabinets)
                    {
                        chType = (ChassisType)cabinet;
                        break;// we are only intertest in the first type, ignoring the rest
                    }
                }
            }
            }
            catch (NotImplementedException)
            {
            }
            // Chassis types not listed here, including the case of an empty ChassisTypes array,
            // give Unknown.
            switch (chType)
            {
                case ChassisType.Laptop:
                case ChassisType.Notebook:
                case ChassisType.SubNotebook:
                    return CoreDeviceType.Notebook;
                case ChassisType.Desktop:
                case ChassisType.LowProfileDesktop:
                case ChassisType.MiniTower:
                case ChassisType.Tower:
                    return CoreDeviceType.Desktop;
                case ChassisType.AllInOne:
                    return CoreDeviceType.AllinOne;
                case ChassisType.HandHeld:
                    return CoreDeviceType.Pad;
                default:
                    return CoreDeviceType.Unknown;
            }
        }

        /// <summary>
        /// Returns the Version property of the first Win32_ComputerSystemProduct instance. It
        /// returns an empty string when there is no instance or WMI is not implemented.
        /// </summary>
        private static string GetDeviceModel()
        {
            string result = string.Empty;
            try
            {
            using (ManagementClass mgmtClass = new ManagementClass("Win32_ComputerSystemProduct"))
            {
                foreach (ManagementObject mgmtObj in mgmtClass.GetInstances())
                {
                    result = mgmtObj["Version"].ToString();
                    break;
                }
            }
            }
            catch (NotImplementedException)
            {
            }
            return result;
        }

        private void OnDeviceInfoChanged()
        {
            if (DeviceInfoChanged != null)
            {
                DeviceInfoChanged(this, EventArgs.Empty);
            }
        }
    }
}

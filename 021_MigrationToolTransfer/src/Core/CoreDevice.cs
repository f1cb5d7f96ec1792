/*
 * Describes a device taking part in a migration: identity, name, OS, model, type, download port
 * and the address used for HTTP requests to it. FromMessage builds one from a presence message and
 * the sender's endpoint. It parses the reported type and then corrects it against the reported
 * device category. Devices are matched by ID alone, and IsChanged then compares only the name.
 * GetLocalHDID builds a hardware identifier for the local machine from WMI disk data.
 */
using System;
using System.Linq;
using System.Security;
using System.Timers;
using MigrationTool.Transfer.Channels.UnsecureProtocol;
using MigrationTool.Transfer.Download;
using MigrationTool.Transfer.Helper;
using System.Net;
using TIMER = System.Timers.Timer;

namespace MigrationTool.Transfer.Core
{
    public class CoreDevice
    {
        private SecureString m_ServerAddress;
        /// <summary>
        /// A single shared instance with an empty ID and otherwise default values. Its LastSeen is
        /// the time the class was first initialised.
        /// </summary>
        public static CoreDevice Empty = new CoreDevice { ID = string.Empty };
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        public CoreDevice()
        {
            // LastSeen starts as the construction time, on the local clock.
            LastSeen = DateTime.Now;
        }

        public virtual string ID { get; set; }

        public virtual string Name { get; set; }

        public string DeviceSN { get; set; }

        public VerificationMode VerifyMode { get; set; }

        public CoreDeviceStatus Status { get; set; }

        /// <summary>
        /// 在HTTP请求时使用，做为目标服务器。
        /// </summary>
        public string RemoteAddress
        {
            // Stored as a SecureString and converted through the helper extensions on each get and
            // set. Assigning null clears the stored value.
            get
            {
                if (m_ServerAddress == null)
                {
                    return null;
                }
                return m_ServerAddress.ToUnsecureString();
            }
            set
            {
                if (value == null)
                {
                    m_ServerAddress = null;
                    return;
                }
                m_ServerAddress = value.ToSecureString();
            }
        }

        public string OSType { get; set; }

        public string OSVersion { get; set; }

        public string Model { get; set; }

        public CoreDeviceType DeviceType { get; set; }

        public int DownloadPort { get; set; }

        public DateTime LastSeen { get; set; }

        public Version Version { get; set; }

        internal static CoreDevice FromMessage(PresenceMessage message, System.Net.IPEndPoint remote)
        {
            CoreDevice device = new CoreDevice
            {
                ID = message.SourceDeviceID,
                Name = message.DeviceName,
                Model = message.DeviceModel,
                OSType = message.OSType,
                OSVersion = message.OSVersion,
                DeviceSN = message.DeviceSN,
                Status = (message.IsOnline ? CoreDeviceStatus.Online : CoreDeviceStatus.Offline)
            };

            // Port is optional. When present it must be a decimal integer, because Convert.ToInt32
            // throws FormatException otherwise and nothing here catches it.
            if (!string.IsNullOrEmpty(message.Port))
            {
                device.DownloadPort = Convert.ToInt32(message.Port);
            }

            // Enum.Parse runs case-insensitive here. A null, unknown or malformed type string
            // lands in the catch and becomes Unknown.
            try
            {
                device.DeviceType = (CoreDeviceType)System.Enum.Parse(typeof(CoreDeviceType), message.DeviceType, true);
            }
            catch
            {
                device.DeviceType = CoreDeviceType.Unknown;
            }
            
            //Correct device type
            switch (message.DeviceCategory)
            {
                // Category matching is case-sensitive. For phones an Unknown type is inferred: a
                // model containing iphone in any case gives Iphone, otherwise an OSType of android
                // gives Android. A parsed type that is not a phone type is reset to Unknown; for
                // example, category phone with type Desktop ends as Unknown.
                case "phone":
                    if (device.DeviceType == CoreDeviceType.Unknown)
                    {
                        if (device.Model != null && device.Model.ToLowerInvariant().Contains("iphone"))
                        {
                            device.DeviceType = CoreDeviceType.Iphone;
                            break;
                        }
                        if (string.Equals(device.OSType, "android", StringComparison.InvariantCultureIgnoreCase))
                        {
                            device.DeviceType = CoreDeviceType.Android;
                            break;
                        }
                        device.DeviceType = CoreDeviceType.Unknown;
                        break;
                    }
                    if (device.DeviceType != CoreDeviceType.Android && device.DeviceType != CoreDeviceType.Iphone &&
                        device.DeviceType != CoreDeviceType.Winphone)
                    {
                        device.DeviceType = CoreDeviceType.Unknown;
                    }
                    break;
                // PCs keep only AllinOne, Desktop or Notebook. Anything else, including Pad,
                // becomes Unknown.
                case "pc":
                    if (!(device.DeviceType == CoreDeviceType.AllinOne || device.DeviceType == CoreDeviceType.Desktop ||
                          device.DeviceType == CoreDeviceType.Notebook))
                    {
                        device.DeviceType = CoreDeviceType.Unknown;
                    }
                    break;

                // Pads keep whatever type was parsed, unchecked.
                case "pad":
                    break;
                // Other categories keep the parsed type. A warning is logged unless OSType is null
                // or windows in any case.
                default:
                    if (device.OSType != null && !device.OSType.Equals("windows", StringComparison.OrdinalIgnoreCase))
                    {
                        Logger.Warn("FromMessage: Unhandled device category: {0}", message.DeviceCategory);
                    }
                    break;
            }
            // remote must not be null. Its IP address, without the port, becomes RemoteAddress.
            device.RemoteAddress = remote.Address.ToString();
            
            return device;
        }

        /// <summary>
        /// Identity is the ID alone, compared by ordinal string equality; name, address and status
        /// are ignored.
        /// </summary>
        public bool IsSameDevice(CoreDevice otherDevice)
        {
            if (otherDevice == null)
            {
                return false;
            }
            return ID == otherDevice.ID;
        }

        /// <summary>
        /// Requires the same device by ID and throws ArgumentException otherwise. After that only
        /// the name is compared.
        /// </summary>
        public bool IsChanged(CoreDevice otherDevice)
        {
            if (!IsSameDevice(otherDevice))
            {
                throw new ArgumentException("Not the same device.");
            }
            if (Name != otherDevice.Name)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Concatenates the model and serial number of each non-USB disk. With several such disks
        /// each overwrites the previous, so the last one enumerated wins. Any exception, including
        /// a missing property, ends the loop and returns what was built so far, or an empty string
        /// if nothing was.
        /// </summary>
        public static string GetLocalHDID()
        {
            string HDid = "";
            try
            {
                using (var driveQuery = new System.Management.ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive"))
                {
                    foreach (System.Management.ManagementObject drive in driveQuery.Get())
                    {
                        var model = drive["Model"].ToString();
                        var device = drive["InterfaceType"].ToString();
                        var id = drive["SerialNumber"].ToString();
                        device = device.ToUpper();
                        if (device != "USB")
                        {
                            HDid = model + id;
                        }
                    }
                }
            }
            catch
            {
            }
            return HDid;
        }
    }
}

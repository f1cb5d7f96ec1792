/*
 * Describes a device as exchanged during discovery: a CoreDevice is flattened into this shape and
 * serialized to JSON, and received JSON is parsed back and rebuilt into a CoreDevice. Identity
 * fields always travel, while the nested security details travel only on request. On rebuild, the
 * device type is checked against the declared category, and a type that does not fit phone or PC
 * becomes Unknown. Parse failures yield null rather than an exception.
 */
using System;
using MigrationTool.Transfer.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using DataMigration.Utilities;

namespace MigrationTool.Discovery.Discovery
{
    internal class DiscoveryDevice
    {
        public DiscoveryDevice() { }

        /// <summary>
        /// With allInfo false, SecurityInfo stays null and ToMessageData omits it, so the receiver
        /// rebuilds only ID, name, verify mode and serial number; with allInfo true, the category
        /// is always pc and the download port is fixed at 3999.
        /// </summary>
        public DiscoveryDevice(CoreDevice localDevice, bool allInfo)
        {
            DeviceID = localDevice.ID;
            Name = localDevice.Name;
            VerifyMode = localDevice.VerifyMode;
            DeviceSN = localDevice.DeviceSN;
            if (allInfo)
            {
                SecurityInfo = new DeviceSecurityInfo();
                SecurityInfo.OSType = localDevice.OSType;
                SecurityInfo.OSVersion = localDevice.OSVersion;
                SecurityInfo.AppVersion = localDevice.Version.ToString();
                SecurityInfo.DeviceType = localDevice.DeviceType.ToString();
                SecurityInfo.Model = localDevice.Model;
                SecurityInfo.DownloadPort = 3999;
                SecurityInfo.DeviceCategory = DeviceCategoryPc;
            }
        }
        public string DeviceID { get; set; }
        public string Name { get; set; }
        public string DeviceSN { get; set; }
        /// <summary>
        /// Serialized as the enum member name rather than its number.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public VerificationMode VerifyMode { get; set; }
        public DeviceSecurityInfo SecurityInfo { get; set; }

        /// <summary>
        /// Create a CoreDevice object 
        /// </summary>
        /// <returns></returns>
        public CoreDevice ToCoreDevice()
        {
            CoreDevice coreDevice = new CoreDevice();
            coreDevice.ID = DeviceID;
            coreDevice.Name = Name;
            coreDevice.VerifyMode = VerifyMode;
            coreDevice.DeviceSN = DeviceSN;
            // Without security info, OS, version, type, model and port keep whatever a new
            // CoreDevice holds.
            var secInfo = SecurityInfo;
            if (null != secInfo)
            {
                coreDevice.OSType = secInfo.OSType;
                coreDevice.OSVersion = secInfo.OSVersion;
                Version appVersion;
                // A missing or unparsable version string leaves the version unchanged instead of
                // failing.
                if (Version.TryParse(secInfo.AppVersion, out appVersion))
                    coreDevice.Version = appVersion;
                // Matching ignores case, so "desktop" gives Desktop; a null or unrecognized name
                // throws and falls back to Unknown.
                try
                {
                    coreDevice.DeviceType = (CoreDeviceType)Enum.Parse(typeof(CoreDeviceType), secInfo.DeviceType, true);
                }
                catch
                {
                    coreDevice.DeviceType = CoreDeviceType.Unknown;
                }
                coreDevice.Model = secInfo.Model;
                coreDevice.DownloadPort = secInfo.DownloadPort;

                // The category decides which type check runs: pad keeps any parsed type, and a
                // null or unlisted category only may log a warning.
                switch(secInfo.DeviceCategory)
                {
                    case DeviceCategoryPhone:
                        CheckPhoneDevice(coreDevice);
                        break;
                    case DeviceCategoryPad:
                        break;
                    case DeviceCategoryPc:
                        CheckPCDevice(coreDevice);
                        break;
                    default:
                        CheckOtherDevice(coreDevice, secInfo.DeviceCategory);
                        break;
                }
            }          
            return coreDevice;
        }

        internal string ToMessageData()
        {
            return JsonConvert.SerializeObject(this, new JsonSerializerSettings() 
            { 
                NullValueHandling = NullValueHandling.Ignore 
            });
        }

        internal static DiscoveryDevice FromMessageData(string strJson)
        {
            DiscoveryDevice device = null;
            try
            {
                device = JsonConvert.DeserializeObject<DiscoveryDevice>(strJson);
            }
            catch (Exception e)
            {
                LogHelper.LogError(LogHelper.Logger, "DiscoveryDevice.FromMessageData: Caught unexpected exception:{0}", e.Message);
            }
            return device;
        }

        /// <summary>
        /// For Unknown, the type is inferred from the model and then the OS: a model containing
        /// "iphone" in any case gives Iphone, otherwise an OS equal to "android" gives Android. A
        /// known type other than Android, Iphone or Winphone, such as Desktop, is reset to Unknown.
        /// </summary>
        private static void CheckPhoneDevice(CoreDevice coreDevice)
        {
            if (coreDevice.DeviceType == CoreDeviceType.Unknown)
            {
                if (coreDevice.Model != null && coreDevice.Model.ToLowerInvariant().Contains("iphone"))
                    coreDevice.DeviceType = CoreDeviceType.Iphone;
                else if (string.Equals(coreDevice.OSType, "android", StringComparison.InvariantCultureIgnoreCase))
                    coreDevice.DeviceType = CoreDeviceType.Android;
                else
                    coreDevice.DeviceType = CoreDeviceType.Unknown;
            }
            else if( coreDevice.DeviceType != CoreDeviceType.Android && coreDevice.DeviceType != CoreDeviceType.Iphone && coreDevice.DeviceType != CoreDeviceType.Winphone)
            {
                coreDevice.DeviceType = CoreDeviceType.Unknown;
            }
        }

        /// <summary>
        /// Any type other than AllinOne, Desktop or Notebook is reset to Unknown, so a pc record
        /// claiming Android ends up Unknown.
        /// </summary>
        private static void CheckPCDevice(CoreDevice coreDevice)
        {
            if (coreDevice.DeviceType != CoreDeviceType.AllinOne && coreDevice.DeviceType != CoreDeviceType.Desktop && coreDevice.DeviceType != CoreDeviceType.Notebook)
            {
                coreDevice.DeviceType = CoreDeviceType.Unknown;
            }
        }

        /// <summary>
        /// Warns only when an OS is present and is not windows. A null or windows OS passes
        /// silently, and the device type is never changed here.
        /// </summary>
        private static void CheckOtherDevice(CoreDevice coreDevice, string deviceCategory)
        {
            if (null != coreDevice.OSType && !coreDevice.OSType.Equals("windows", StringComparison.OrdinalIgnoreCase))
            {
                Logger.Warn("FromMessage: Unhandled device category: {0}", deviceCategory);
            }
        }

        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        private const string DeviceCategoryPhone = "phone";
        private const string DeviceCategoryPad = "pad";
        private const string DeviceCategoryPc = "pc";
    }
}

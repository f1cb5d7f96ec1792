/*
 * Holds the version, port, OS, model and category details that travel nested inside a discovery
 * device record, and converts them to and from JSON with Newtonsoft.Json.
 */
using System;
using Newtonsoft.Json;
using DataMigration.Utilities;

namespace MigrationTool.Discovery.Discovery
{
    internal class DeviceSecurityInfo
    {
        public string AppVersion { get; set; }
        public int DownloadPort { get; set; }
        public int CmdPort { get; set; }
        public string OSType { get; set; }
        public string OSVersion { get; set; }
        public string DeviceType { get; set; }
        public string Model { get; set; }
        public string DeviceCategory { get; set; }
        /// <summary>
        /// Properties that are null are left out of the output, so an instance with only some
        /// fields set yields a shorter JSON object.
        /// </summary>
        internal string ToJson()
        {
            return JsonConvert.SerializeObject(this, new JsonSerializerSettings() 
            { 
                NullValueHandling = NullValueHandling.Ignore 
            });
        }

        /// <summary>
        /// Returns null instead of throwing when the text cannot be parsed into this shape, logging
        /// the exception message.
        /// </summary>
        internal static DeviceSecurityInfo FromJson(string s)
        {
            DeviceSecurityInfo msg = null;
            try
            {
                msg = JsonConvert.DeserializeObject<DeviceSecurityInfo>(s);
            }
            catch (Exception e)
            {
                LogHelper.LogError(LogHelper.Logger, "DeviceSecurityInfo.FromJson: Caught unexpected exception:{0}", e.Message);
            }
            return msg;
        }

        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
    }
}

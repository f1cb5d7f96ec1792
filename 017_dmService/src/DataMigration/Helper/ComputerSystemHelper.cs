using System;
using System.Linq;
using System.Management;

namespace DataMigration.Utilities.Helper
{
    /// <summary>
    /// What this PC tells its client and its peer about itself.
    /// </summary>
    public static class ComputerSystemHelper
    {
        /// <summary>
        /// The computer's model as WMI's Win32_ComputerSystem reports it; empty where WMI is
        /// missing.
        /// </summary>
        public static string GetModel()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT Model FROM Win32_ComputerSystem"))
                using (var results = searcher.Get())
                {
                    return results.Cast<ManagementObject>().Select(mo => mo["Model"]?.ToString()).FirstOrDefault() ?? string.Empty;
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogDebug("Get computer model failed: {0}", ex.Message);
                return string.Empty;
            }
        }

        public static string GetOS_Version()
        {
            return Environment.OSVersion.VersionString;
        }
    }
}

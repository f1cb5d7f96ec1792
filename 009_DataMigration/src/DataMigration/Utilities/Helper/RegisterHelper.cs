using Microsoft.Win32;

namespace DataMigration.Utilities.Helper
{
    /// <summary>
    /// The program's own values in the current user's registry (Software\Evritra\MigrationAssistant),
    /// such as the user's consent to send usage information ("canSendInfo").
    /// </summary>
    public class RegisterHelper
    {
        private const string KeyPath = @"Software\Evritra\MigrationAssistant";

        public static RegisterHelper Instance { get; } = new RegisterHelper();

        public string ReadKey(string name, string defaultValue = null)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(KeyPath))
            {
                return key?.GetValue(name, defaultValue)?.ToString() ?? defaultValue;
            }
        }

        /// <summary>
        /// The value as stored (a byte[] for a binary value), or defaultValue.
        /// </summary>
        public object ReadKeyEx(string name, object defaultValue)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(KeyPath))
            {
                return key?.GetValue(name, defaultValue) ?? defaultValue;
            }
        }

        public void WriteKey(string name, byte[] value)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyPath))
            {
                key.SetValue(name, value);
            }
        }

        public void WriteKey(string name, string value)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyPath))
            {
                key.SetValue(name, value);
            }
        }

        /// <summary>Whether the user's region (Windows' location setting) is China.</summary>
        public static bool IsChinaGeo()
        {
            return System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName == "CN";
        }

        /// <summary>Whether the feedback form asks for an e-mail address: everywhere but China.</summary>
        public static bool IsShowEmail()
        {
            return !IsChinaGeo();
        }
    }
}

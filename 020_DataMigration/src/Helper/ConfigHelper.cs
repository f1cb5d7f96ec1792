/*
 * Reads and writes appSettings entries in the running executable's own configuration file, opening
 * it afresh on every call so each read sees the last saved state. Both public methods swallow any
 * exception, so failures show up only as an empty read or a silently skipped write.
 */
using System;
using System.Configuration;
using System.Linq;

namespace DataMigration.Helper
{
    public static class ConfigHelper
    {
        /// <summary>
        /// 读取应用校配文件
        /// </summary>
        /// <param name="strKey"></param>
        /// <returns></returns>
        public static string GetAppConfig(string strKey)
        {
            // Stays empty when the key is absent or opening the file throws, so callers cannot
            // tell those cases apart.
            string value = "";
            try
            {
                Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

                if (config.AppSettings?.Settings?[strKey] != null)
                {
                    value = config.AppSettings.Settings[strKey].Value;
                }
            }
            catch (Exception)
            {
            }

            return value;
        }

        /// <summary>
        /// 写应用配置文件
        /// </summary>
        /// <param name="key"></param>
        /// <param name="newValue"></param>
        public static void UpdateAppConfig(string key, string newValue)
        {
            try
            {
                Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                if (config.AppSettings.Settings != null)
                {
                    // Existing keys are overwritten in place; new keys are appended.
                    if (config.AppSettings.Settings.AllKeys.Contains(key))
                    {
                        config.AppSettings.Settings[key].Value = newValue;
                    }
                    else
                    {
                        config.AppSettings.Settings.Add(key, newValue);
                    }
                }

                // Modified mode writes back only changed sections.
                config.Save(ConfigurationSaveMode.Modified);
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// No try block here, so configuration errors reach the caller.
        /// </summary>
        private static void AddAppConfig(string newKey, string newValue)
        {
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            config.AppSettings.Settings?.Add(newKey, newValue);
            config.Save(ConfigurationSaveMode.Modified);
        }
    }
}

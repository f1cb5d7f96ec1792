/*
 * Reads, adds or replaces, and removes appSettings entries in the running executable's own .config
 * file, opening the file again on every call. Every method swallows exceptions, so a missing file,
 * a locked file or a failed save shows up only as an empty string from GetAppConfig, or as no
 * change.
 */
using System;

using System.Configuration;

namespace EvvoVik.Utils
{
    public static class ConfigHelper
    { 
        /// <summary>
        /// 读取AppSettings配置节里所有Value
        /// </summary>
        /// <returns>返回AppSettings配置节里所有具有特定key的value</returns>
        public static string GetAppConfig(string strKey)
        {
            string value = "";
            try
            {
                // The configuration is loaded from disk for the executable path on each call, so a
                // value just saved by UpdateAppConfig is visible here.
                Configuration config = ConfigurationManager.OpenExeConfiguration(System.Windows.Forms.Application.ExecutablePath);

                if (config == null
                    || config.AppSettings == null
                    || config.AppSettings.Settings == null)
                {
                    return value;
                }

                // Keys are matched by exact string equality; if nothing matches, the empty string
                // is returned.
                foreach (string key in config.AppSettings.Settings.AllKeys)
                {
                    if (key == strKey)
                    {
                        if (config.AppSettings.Settings[strKey] == null)
                        {
                            break;
                        }
                        value = config.AppSettings.Settings[strKey].Value.ToString();
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
            }
            
            return value;
        }

        ///    <summary> 
        ///    修改AppSettings中配置项 
        ///    </summary> 
        ///    <param name="newKey">Key</param> 
        ///    <param name="newValue">Value</param>
        public static void UpdateAppConfig(string newKey, string newValue)
        {
            try
            {
                Configuration configuration = ConfigurationManager.OpenExeConfiguration(System.Windows.Forms.Application.ExecutablePath);
                bool exist = false;

                if (configuration == null
                    || configuration.AppSettings == null
                    || configuration.AppSettings.Settings == null)
                {
                    return;
                }

                foreach (string key in configuration.AppSettings.Settings.AllKeys)
                {
                    if (key == newKey)
                    {
                        exist = true;
                    }
                }
                // Removing the entry first means Add creates a fresh entry that holds only
                // newValue.
                if (exist)
                {
                    configuration.AppSettings.Settings.Remove(newKey);
                }

                configuration.AppSettings.Settings.Add(newKey, newValue);
                // Saves only the modified sections, then RefreshSection drops the cached
                // appSettings so ConfigurationManager.AppSettings returns the new value.
                configuration.Save(ConfigurationSaveMode.Modified);
                ConfigurationManager.RefreshSection("appSettings");
            }
            catch (Exception ex)
            {
            }
        }

        ///    <summary> 
        ///    删除appSettings中配置项
        ///    </summary> 
        ///    <param name="keyToRemove">Key</param> 
        public static void RemoveAppConfig(string keyToRemove)
        {
            try
            { 
                Configuration configuration = ConfigurationManager.OpenExeConfiguration(System.Windows.Forms.Application.ExecutablePath);
                bool exist = false;

                if (configuration == null
                    || configuration.AppSettings == null
                    || configuration.AppSettings.Settings == null)
                {
                    return;
                }

                foreach (string key in configuration.AppSettings.Settings.AllKeys)
                {
                    if (key == keyToRemove)
                    {
                        exist = true;
                    }
                }
                if (exist)
                {
                    configuration.AppSettings.Settings.Remove(keyToRemove);
                }

                // Saves and refreshes even when no key was removed.
                configuration.Save(ConfigurationSaveMode.Modified);
                ConfigurationManager.RefreshSection("appSettings");
            }
            catch (Exception ex)
            {
            }
        }
    }
}

/*
 * Moves the current user's proxy and connection settings between machines through an encrypted XML
 * file. Capture reads four proxy values from the HKCU Internet Settings key and two binary values
 * from its Connections subkey. It writes them as attributes of a migration/InternetSettings
 * element, saves InternetSettings.xml under the save path and raises the encrypt event on that
 * file. Apply reverses this: it raises decrypt on the given config file, loads it, raises encrypt
 * again, then writes each attribute back to the registry and deletes any value whose attribute is
 * absent. Status and progress reach the host through the events declared by the template base.
 */
using System;
using System.IO;
using System.Security.Principal;
using System.Xml;
using System.Diagnostics;
using Microsoft.Win32;
using NLog;

namespace MInternetSettings
{
    public class MInternetSettings : DataMigration.OSSettings.MTemplate
    {
        #region --Data Member--
        bool m_abort = false;
        protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Used as the module ID in status and progress events, and written as the id attribute of
        /// the captured migration element.
        /// </summary>
        private readonly string _moduleID = "MInternetSettings";
        #region RegKeys
        /// <summary>
        /// Both keys are opened under HKEY_CURRENT_USER, so capture and apply touch only the
        /// settings of the user the process runs as; the Connections key holds the two binary
        /// values.
        /// </summary>
        static readonly string RegkeyInternetSettings = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
        static readonly string RegvalueProxyServer = "ProxyServer";
        static readonly string RegvalueProxyEnable = "ProxyEnable";
        static readonly string RegvalueProxyOverride = "ProxyOverride";
        static readonly string RegvalueAutoConfigURL = "AutoConfigURL";
        static readonly string RegkeyConnection = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings\Connections";
        static readonly string RegvalueDefaultConnectionSettings = "DefaultConnectionSettings";
        static readonly string RegvalueSavedLegacySettings = "SavedLegacySettings";
        #endregion

        #endregion

        #region --MTemplate Implementation--

        /// <summary>
        /// Apply internet settings: apply proxy server, proxy enable, proxy exceptions, automatic configuration URL
        /// and connection settings
        /// </summary>
        /// <param name="lpszSavePath">save path to of capture data to directory</param>
        /// <param name="lpszConfigFilePath">path to the xml file that we use to apply internet settings</param>
        public override void Apply(string lpszSavePath, string lpszConfigFilePath)
        {
            try
            {
                Logger.Info("CModuleInternetSettings::Apply enter.");
                this.m_abort = false; //reset cancel flag
                // Status is raised only if a handler is attached. Progress 0 follows at once, but
                // 100 is reported only on the success path, so any early return or exception
                // leaves the last reported progress at 0.
                this.OnStatus?.Invoke(this.GetModuleID(), DataMigration.OSSettings.MigrationStatus.MIGRATION_STRATED, 0, null, 0);
                this.OnProgressUpdated(this._moduleID, 0);

                XmlDocument document = new XmlDocument();
                // The config file is decrypted in place, loaded into memory, and then encrypted
                // again, so the copy on disk stays encrypted even when loading fails.
                OnAESCBCDecrypt(lpszConfigFilePath);
                try
                {
                    document.Load(lpszConfigFilePath);
                }
                finally
                {
                    OnAESCBCEncrypt(lpszConfigFilePath);
                }

                // SelectSingleNode with a bare name on the document matches only the root element,
                // so the file must have migration as its root, as Capture writes it; a missing
                // node returns silently without logging.
                XmlNode migrationNode = document.SelectSingleNode("migration");
                if (migrationNode == null)
                {
                    return;
                }

                XmlNode InternetSettingsNode = migrationNode.SelectSingleNode("InternetSettings");
                if (InternetSettingsNode == null)
                {
                    return;
                }
                XmlAttributeCollection attrs = InternetSettingsNode.Attributes;
                if (attrs == null)
                {
                    return;
                }

                //  apply internet settings , proxy server, proxy enable, proxy overrides, and automatic configuration URL
                if (!ApplayInternetSettings(attrs))
                {
                    // A false result means only that one of the two keys could not be opened for
                    // writing, and in that case no registry value was changed.
                    Logger.Error("An error occur when Applying InternetSettings: registry keys could not be opened");
                    return;
                }

                this.OnProgressUpdated(this._moduleID, 100);


                Logger.Info("ModuleInternetSettings::Apply succeed.");
            }
            catch (Exception e)
            {
                // Exceptions from loading, from the cipher handlers or from a bad Base64 attribute
                // end up here. Values written before the failure stay in the registry, and the
                // keys are closed by the finally block in ApplayInternetSettings.
                Logger.Error("An error occur when Applying InternetSettings:{0}", e.Message);
            }
        }

        // attrs : contain needed proxy server, proxy enable, proxy override, and automatic configuration URL
        private bool ApplayInternetSettings(XmlAttributeCollection attrs)
        {
            // Returns true once every attribute has been handled, either written or deleted; it is
            // false only when a key failed to open.
            bool bRetVal = false;
            XmlAttribute proxyServerAttr = attrs["proxyServer"];
            XmlAttribute proxyEnableAttr = attrs["proxyEnable"];
            XmlAttribute proxyOveerrideAttr = attrs["proxyOverride"];
            XmlAttribute autoConfigURLAttr = attrs["autoConfigURL"];
            XmlAttribute defaultConnectionSettingsAttr = attrs["DefaultConnectionSettings"];
            // These attribute names must match the ones CaptureInternetSettings writes, including
            // RegvaSavedLegacySettings, or Apply treats the value as uncaptured and deletes it.
            XmlAttribute savedLegacySettingsAttr = attrs["RegvaSavedLegacySettings"];

            string proxyServer = string.Empty;
            int proxyEnable;
            string proxyOverride = string.Empty;
            string autoConfigURL = string.Empty;
            string defaultConnectionSettings = string.Empty;
            string savedLegacySettings = string.Empty;

            // Both keys are opened writable. A null from either one, for a missing key or no
            // access, skips every write, so a key that fails to open never leaves the other key
            // half updated.
            RegistryKey hkeyInternetSetting = Registry.CurrentUser.OpenSubKey(RegkeyInternetSettings, true);
            RegistryKey hKeyConnection = Registry.CurrentUser.OpenSubKey(RegkeyConnection, true);
            try
            {
            if (hkeyInternetSetting == null || hKeyConnection == null)
            {
                if (hkeyInternetSetting == null)
                {
                    Logger.Debug("Error: cannot open regkey internetsetting");
                }

                if (hKeyConnection == null)
                {
                    Logger.Debug("Error: cannot open regkey connectionSettings");
                }
            }
            else
            {
                if (proxyServerAttr != null)
                {
                    proxyServer = proxyServerAttr.Value;
                    // A string argument makes SetValue store the value as REG_SZ.
                    hkeyInternetSetting.SetValue(RegvalueProxyServer, proxyServer);
                }
                else
                {
                    // DeleteValue with false does not throw when the value is already absent, so a
                    // missing attribute makes the target match a source where the value did not
                    // exist.
                    hkeyInternetSetting.DeleteValue(RegvalueProxyServer, false);
                    Logger.Error("cannot applay proxy server:  didn't capture proxy server");
                }

                if (proxyEnableAttr != null)
                {
                    // If the text does not parse, TryParse sets proxyEnable to 0, so ProxyEnable
                    // is written as 0. An int argument makes SetValue store a DWORD; for example
                    // "1" becomes DWORD 1.
                    int.TryParse(proxyEnableAttr.Value, out proxyEnable);
                    hkeyInternetSetting.SetValue(RegvalueProxyEnable, proxyEnable);
                }
                else
                {
                    hkeyInternetSetting.DeleteValue(RegvalueProxyEnable, false);
                    Logger.Error("cannot applay proxy enable:  didn't capture proxy enable");
                }

                if (proxyOveerrideAttr != null)
                {
                    proxyOverride = proxyOveerrideAttr.Value;
                    hkeyInternetSetting.SetValue(RegvalueProxyOverride, proxyOverride);
                }
                else
                {
                    hkeyInternetSetting.DeleteValue(RegvalueProxyOverride, false);
                    Logger.Error("cannot applay proxy override:  didn't capture proxy override");
                }

                if (autoConfigURLAttr != null)
                {
                    autoConfigURL = autoConfigURLAttr.Value;
                    hkeyInternetSetting.SetValue(RegvalueAutoConfigURL, autoConfigURL);
                }
                else
                {
                    hkeyInternetSetting.DeleteValue(RegvalueAutoConfigURL, false);
                    Logger.Error("cannot applay auto config url:  didn't capture auto config url");
                }

                if (defaultConnectionSettingsAttr != null)
                {
                    defaultConnectionSettings = defaultConnectionSettingsAttr.Value;
                    // Capture writes an empty attribute when the value was absent. An empty
                    // attribute leaves the existing registry value as it is instead of deleting
                    // it.
                    if (!string.IsNullOrEmpty(defaultConnectionSettings))
                    {
                        // Invalid Base64 throws FormatException, which escapes to Apply's catch
                        // after the earlier values have been written. A byte array makes SetValue
                        // store REG_BINARY.
                        byte[] defaultConn = Convert.FromBase64String(defaultConnectionSettings);
                        if (defaultConn != null)
                        {
                            hKeyConnection.SetValue(RegvalueDefaultConnectionSettings, defaultConn);
                        }
                    }
                }
                else
                {
                    hKeyConnection.DeleteValue(RegvalueDefaultConnectionSettings, false);
                    Logger.Error("cannot applay default connection settings:  didn't capture default connection settings");
                }

                if (savedLegacySettingsAttr != null)
                {
                    savedLegacySettings = savedLegacySettingsAttr.Value;
                    if (!string.IsNullOrEmpty(savedLegacySettings))
                    {
                        byte[] savedLegacy = Convert.FromBase64String(savedLegacySettings);
                        if (savedLegacy != null)
                        {
                            hKeyConnection.SetValue(RegvalueSavedLegacySettings, savedLegacy);
                        }
                    }
                }
                else
                {
                    hKeyConnection.DeleteValue(RegvalueSavedLegacySettings, false);
                    Logger.Error("cannot applay RegvaSavedLegacySettings:  didn't capture RegvaSavedLegacySettings");
                }

                bRetVal = true;
            }
            }
            finally
            {
                // Keys are closed on every path, including exceptions thrown by SetValue or the
                // Base64 decode.
                hkeyInternetSetting?.Close();
                hKeyConnection?.Close();
            }

            return bRetVal;
        }

        /// <summary>
        /// capture internet setting
        /// </summary>
        /// <param name="lpszSavePath">save path</param>
        public override void Capture(string lpszSavePath)
        {
            Logger.Info(this.GetType().FullName + " :Capture enter.");
            // A null save path returns before any status event is raised or any file is written.
            if (lpszSavePath == null)
            {
                return;
            }

            this.m_abort = false;
            this.OnStatus?.Invoke(this.GetModuleID(), DataMigration.OSSettings.MigrationStatus.MIGRATION_STRATED, 0, null, 0);

            XmlDocument doc = new XmlDocument();
            XmlDeclaration xmldecl = doc.CreateXmlDeclaration("1.0", "utf-8", null);
            doc.AppendChild(xmldecl);

            // The root element is migration with InternetSettings as its child, the exact
            // structure Apply looks up when it reads the file back.
            XmlElement migrationNode = doc.CreateElement("migration");
            doc.AppendChild(migrationNode);
            migrationNode.SetAttribute("id", this.GetModuleID());
            migrationNode.SetAttribute("name", "InternetSettings");

            XmlElement internetSettingsNode = doc.CreateElement("InternetSettings");

            // The return value is not checked: if reading fails midway, the attributes set so far
            // are still saved.
            CaptureInternetSettings(ref internetSettingsNode);
            
            migrationNode.AppendChild(internetSettingsNode);

            string xmlPath = Path.Combine(lpszSavePath, "InternetSettings.xml");
            // The file is first saved as plain XML, overwriting any earlier InternetSettings.xml
            // in the folder, and then encrypted in place by the handler.
            doc.Save(xmlPath);
            OnAESCBCEncrypt(xmlPath);

            Logger.Info(this.GetType().FullName + " :Capture succeed.");
        }

        private bool CaptureInternetSettings(ref XmlElement internetSettingsNode)
        {
            bool bRetVal = false;
            // Keys are opened read-only. Either may be null, and then its values keep their
            // defaults and are reported as uncaptured.
            RegistryKey hkeyInternetSetting = null;
            RegistryKey hKeyConnection = null;
            try
            {
                string proxyServer = string.Empty;
                int proxyEnable = -1;
                string proxyOverride = string.Empty;
                string autoConfigURL = string.Empty;

                #region Get proxy server, proxy enable, proxy override, auto configurations

                hkeyInternetSetting = Registry.CurrentUser.OpenSubKey(RegkeyInternetSettings);
                hKeyConnection = Registry.CurrentUser.OpenSubKey(RegkeyConnection);
                if (hkeyInternetSetting != null)
                {
                    try
                    {
                        // "not found" is a sentinel default that GetValue returns when the value
                        // is absent, and it later decides whether the attribute is written. Each
                        // read has its own try, so one failing value does not stop the others.
                        proxyServer = hkeyInternetSetting.GetValue(RegvalueProxyServer, "not found").ToString();
                    }
                    catch (Exception e)
                    {
                        Logger.Debug("got exception when reading proxy server value from  registry {0}", e.Message);
                    }
                   
                    try
                    { 
                        // The cast throws InvalidCastException when ProxyEnable is not stored as a
                        // DWORD. The catch then keeps -1, so the attribute is omitted, just as
                        // when the value is absent.
                        proxyEnable = (int)hkeyInternetSetting.GetValue(RegvalueProxyEnable, -1);
                    }
                    catch (Exception e)
                    {
                        Logger.Debug("got exception when reading proxy enable value from  registry {0}", e.Message);
                    }
                  
                    try { 
                        proxyOverride = hkeyInternetSetting.GetValue(RegvalueProxyOverride, "not found").ToString();
                    }
                    catch (Exception e)
                    {
                        Logger.Debug("got exception when reading proxy Override  value from  registry {0}", e.Message);
                    }
                   
                    try {
                        autoConfigURL = hkeyInternetSetting.GetValue(RegvalueAutoConfigURL, "not found").ToString();
                    }
                    catch (Exception e)
                    {
                        Logger.Debug("got exception when reading autoConfigURL value from  registry {0}", e.Message);
                    }
                }
                #endregion

                byte[] defaultConnectionSettings =null;
                byte[] savedLegacySettings = null;
                string defaultConnectionSettingsBase64 = string.Empty;
                string savedLegacySettingsBase64 = string.Empty;
                if (hKeyConnection != null)
                {
                    // The casts expect REG_BINARY. Another value type throws into the outer catch
                    // before any attribute has been set, so Capture saves an InternetSettings
                    // element with no attributes, and Apply would then delete every value.
                    defaultConnectionSettings = (byte[])hKeyConnection.GetValue(RegvalueDefaultConnectionSettings, null);
                    savedLegacySettings = (byte[])hKeyConnection.GetValue(RegvalueSavedLegacySettings, null);
                }

                if (defaultConnectionSettings != null)
                {
                    // For example, the bytes 1, 2, 3 become "AQID"; Apply turns the text back into
                    // the same bytes with FromBase64String.
                    defaultConnectionSettingsBase64 = Convert.ToBase64String(defaultConnectionSettings);
                }

                if (savedLegacySettings != null)
                {
                    savedLegacySettingsBase64 = Convert.ToBase64String(savedLegacySettings);
                }

                //proxy server
                if (proxyServer != "not found")
                {
                    internetSettingsNode.SetAttribute("proxyServer", proxyServer);
                }
                else
                {
                    Logger.Debug("cannot capture proxyServer");
                }

                //proxy enable
                if (proxyEnable != -1)
                {
                    internetSettingsNode.SetAttribute("proxyEnable", proxyEnable.ToString());
                }
                else
                {
                    Logger.Debug("cannot capture proxyEnable");
                }

                //proxy override
                if (proxyOverride != "not found")
                {
                    internetSettingsNode.SetAttribute("proxyOverride", proxyOverride);
                }
                else
                {
                    Logger.Debug("cannot capture proxyOverride");
                }

                //autoconfigURL
                if (autoConfigURL != "not found")
                {
                    internetSettingsNode.SetAttribute("autoConfigURL", autoConfigURL);
                }
                else
                {
                    Logger.Debug("cannot capture autoConfigURL");
                }


                //DefaultConnectionSettings
                if (defaultConnectionSettingsBase64 != null)
                {
                    // The Base64 strings start as empty strings and are never null here, so both
                    // attributes are always written, empty when the registry value was missing.
                    internetSettingsNode.SetAttribute("DefaultConnectionSettings", defaultConnectionSettingsBase64);
                }
                else
                {
                    Logger.Debug("cannot capture DefaultConnectionSettings");
                }

                //SavedLegacySettings
                if (savedLegacySettingsBase64 != null)
                {
                    internetSettingsNode.SetAttribute("RegvaSavedLegacySettings", savedLegacySettingsBase64);
                }
                else
                {
                    Logger.Debug("cannot capture RegvaSavedLegacySettings");
                }

                bRetVal = true;
            }
            catch (Exception e)
            {
                Logger.Error("Got exception when capturing internet settings : {0}", e.Message);
                // On failure the element keeps whatever attributes were set before the exception,
                // and Capture still saves it.
                bRetVal = false;
            }
            finally
            {
                // Closing happens on both paths, and either key may still be null if it never
                // opened.
                hkeyInternetSetting?.Close();
                hKeyConnection?.Close();
            }

            return bRetVal;
        }

        /// <summary>
        /// The two cipher events receive a file path, and their handlers rewrite that file in
        /// place. Apply and Capture invoke them directly, so handlers must be attached before
        /// either one runs.
        /// </summary>
        public override event DataMigration.OSSettings._IMigrationManagerAdapterEvents_OnStatusEventHandler OnStatus;
        public override event DataMigration.OSSettings._IMigrationManagerAdapterEvents_OnProgressEventHandler OnProgress;
        public override event DataMigration.OSSettings._IMigrationManagerAdapterEvents_AESCBCEncryptEventHandler OnAESCBCEncrypt;
        public override event DataMigration.OSSettings._IMigrationManagerAdapterEvents_AESCBCDecryptEventHandler OnAESCBCDecrypt;

        /// <summary>
        /// return the setting type.
        /// </summary>
        /// <returns>Setting Type</returns>
        public override DataMigration.OSSettings.MigrationType GetSettingType()
        {
            return DataMigration.OSSettings.MigrationType.INTERNETSETTING;
        }

        public override string GetModuleID()
        {
            return _moduleID;
        }

        public override int GetGroup()
        {
            return 0;
        }
        #endregion

        /// <summary>
        /// Raises OnProgress only when a handler is attached; Apply calls it with 0 at the start
        /// and with 100 on success.
        /// </summary>
        private void OnProgressUpdated(string mid, int progress)
        {
            if (this.OnProgress != null)
            {
                this.OnProgress(mid, progress);
            }
        }
    }
}

/*
 * Moves the machine's dynamic time zone setting from one system to another as a single migration
 * module. Capture reads the current dynamic time zone record and serializes it to XML with
 * DataContractSerializer. It then hands the XML to XmlHelper as a one-entry key/value map, and
 * XmlHelper writes TimeZone.xml under the save path using the OnAESCBCEncrypt handler. Apply loads
 * that file back with the encrypt and decrypt handlers, deserializes the same entry and writes the
 * record to the system while SeTimeZonePrivilege is enabled. Both methods report through OnStatus
 * and OnProgress, and they turn any exception into an error status instead of rethrowing it.
 */
using DataMigration.Utilities;
using MigrationTool.Transfer.Core;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Text;

namespace DataMigration.OSSettings
{
    public class MTimeZone : MTemplate
    {
        #region Member
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        #endregion

        #region Override Method
        public override string GetModuleID()
        {
            return TimeZoneConfig.ModuleId;
        }

        public override int GetGroup()
        {
            return (int)GroupSettings.E_COMMON;
        }

        public override MigrationType GetSettingType()
        {
            return MigrationType.TIMEZONE;
        }

        /// <summary>
        /// Progress runs 0 (running), then 90 (suspended) once the record is in memory, then 100
        /// after the file is written. A failure at any step sends error status with code -1 and
        /// logs the message, so the exception never reaches the caller.
        /// </summary>
        public override void Capture(string savePath)
        {
            Logger.Info(FormatMessage("Capture enter."));
            try
            {
                OnStatusUpdated(TimeZoneConfig.ModuleId, MigrationStatus.MIGRATION_STATUS_RUNNING, 0);
                OnProgressUpdated(TimeZoneConfig.ModuleId, 0);

                // Without this check, Path.Combine would turn an empty path into the bare file
                // name, which is relative to the working directory.
                if (string.IsNullOrEmpty(savePath))
                {
                    throw new Exception("SavePath is null or empty.");
                }

                Dictionary<string, string> timezoneSettings = new Dictionary<string, string>();
                // If reading the time zone fails, the entry is still stored, but as an empty
                // string, and Apply later leaves the time zone unchanged.
                timezoneSettings.Add(TimeZoneConfig.XmlElementAttributeTimeZoneInfo, GetDynamicTimeZoneInfoSerialized());

                Logger.Info(FormatMessage("Time zone information captured."));
                OnStatusUpdated(TimeZoneConfig.ModuleId, MigrationStatus.MIGRATION_STATUS_SUSPENDED, 0);
                OnProgressUpdated(TimeZoneConfig.ModuleId, 90);

                XmlHelper.SaveSettingsIntoXmlFile(timezoneSettings, TimeZoneConfig.ModuleId, TimeZoneConfig.ModuleName, Path.Combine(savePath, TimeZoneConfig.ModuleXmlFileName), OnAESCBCEncrypt);
                OnProgressUpdated(TimeZoneConfig.ModuleId, 100);

                Logger.Info(FormatMessage("Capture successfully."));
            }
            catch (Exception ex)
            {
                OnStatusUpdated(TimeZoneConfig.ModuleId, MigrationStatus.MIGRATION_STATUS_ERROR, -1);
                LogHelper.LogError(LogHelper.Logger, "Capture failed{0}.", ex.Message);
            }
        }

        private string GetDynamicTimeZoneInfoSerialized()
        {
            DynamicTimeZoneInformation dynamicTimeZoneInfo = new DynamicTimeZoneInformation();
            // The call fills the struct by reference. Any result other than -1 counts as a
            // successful read.
            if (CommonCommand.GetDynamicTimeZoneInformation(ref dynamicTimeZoneInfo) != TimeZoneConfig.Time_Zone_ID_Invalid)
            {
                return Serialize(dynamicTimeZoneInfo);
            }

            return string.Empty;
        }

        /// <summary>
        /// For example, "Capture enter." becomes "DataMigration.OSSettings.MTimeZone: Capture
        /// enter.", using the runtime type's full name.
        /// </summary>
        private string FormatMessage(string message)
        {
            return string.Format("{0}: {1}", this.GetType().FullName, message);
        }

        /// <summary>
        /// The null-conditional invoke lets the module run with no handlers attached.
        /// </summary>
        private void OnStatusUpdated(string mid, MigrationStatus status, int errorCode, string message = null, int userData = 0)
        {
            this.OnStatus?.Invoke(mid, status, errorCode, message, userData);
        }

        private void OnProgressUpdated(string mid, int progress)
        {
            this.OnProgress?.Invoke(mid, progress);
        }

        /// <summary>
        /// Writes the object's data contract XML into a memory stream, rewinds it and reads it back
        /// as text. Without resetting Position to 0, the reader would start at the end and return
        /// an empty string. A null object yields an empty string.
        /// </summary>
        private string Serialize(object obj)
        {
            if (obj != null)
            {
                using (var stm = new MemoryStream())
                {
                    using (StreamReader sr = new System.IO.StreamReader(stm))
                    {
                        DataContractSerializer dataContractSerializer = new DataContractSerializer(obj.GetType());
                        dataContractSerializer.WriteObject(stm, obj);
                        stm.Position = 0;
                        return sr.ReadToEnd();
                    }
                }
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Reverses Serialize: encodes the text as UTF-8 into a fresh stream, rewinds it and reads
        /// an object of toType. Null or empty text yields null instead of throwing.
        /// </summary>
        private object Deserialize(string xml, Type toType)
        {
            if (!string.IsNullOrEmpty(xml))
            {
                using (Stream stream = new MemoryStream())
                {
                    byte[] data = System.Text.Encoding.UTF8.GetBytes(xml);
                    stream.Write(data, 0, data.Length);
                    stream.Position = 0;
                    return new DataContractSerializer(toType).ReadObject(stream);
                }
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// The privilege is enabled just around the call and disabled in finally, even when the
        /// call fails or throws. An exception is logged and returned as false, and Apply turns
        /// false into an error status.
        /// </summary>
        private bool SetDynamicTimeZoneInformation(ref DynamicTimeZoneInformation timeZoneInfo)
        {
            bool hr = false;
            try
            {
                CommonCommand.EnablePrivilege("SeTimeZonePrivilege", true);

                hr = CommonCommand.SetDynamicTimeZoneInformation(ref timeZoneInfo);

                if (!hr)
                {
                    Logger.Info(FormatMessage(string.Format("Faied to set dynamic time zone information with error code {0}", Marshal.GetLastWin32Error())));
                }
            }
            catch (Exception ex)
            {
                hr = false;
                Logger.Info(FormatMessage(string.Format("Exception occured when setting dynamic time zone information with message {0}", ex.Message)));
            }
            finally
            {
                CommonCommand.EnablePrivilege("SeTimeZonePrivilege", false);
            }

            return hr;
        }

        public override void Apply(string savePath, string configFilePath)
        {
            try
            {
                Logger.Info(FormatMessage("Apply enter."));
                OnStatusUpdated(TimeZoneConfig.ModuleId, MigrationStatus.MIGRATION_STATUS_RUNNING, 0);
                OnProgressUpdated(TimeZoneConfig.ModuleId, 0);

                // A missing file is reported as an error before any decryption or parsing.
                if (!CoreLongPathHelper.Instance.FileExists(configFilePath))
                {
                    throw new Exception("configFilePath is invalid.");
                }

                var settings = XmlHelper.LoadSettingsFromXmlFile(configFilePath, OnAESCBCEncrypt, OnAESCBCDecrypt);
                // An empty map means nothing was captured, so it is treated as a failure rather
                // than a no-op.
                if (settings == null || settings.Count <= 0)
                {
                    throw new Exception("settings is null or empty.");
                }

                OnStatusUpdated(TimeZoneConfig.ModuleId, MigrationStatus.MIGRATION_STATUS_SUSPENDED, 0);
                OnProgressUpdated(TimeZoneConfig.ModuleId, 10);

                // When the stored entry is empty, Deserialize returns null and no time zone is
                // set, yet progress still reaches 100 and success is logged.
                object result = Deserialize(settings[TimeZoneConfig.XmlElementAttributeTimeZoneInfo], typeof(DynamicTimeZoneInformation));
                if (result != null)
                {
                    DynamicTimeZoneInformation timeZoneInfo = (DynamicTimeZoneInformation)result;
                    if (SetDynamicTimeZoneInformation(ref timeZoneInfo))
                    {
                        Logger.Info(FormatMessage("The attempt to set time zone information succeeded."));
                    }
                    else
                    {
                        throw new Exception("The attempt to set time zone information failed.");
                    }
                }

                OnProgressUpdated(TimeZoneConfig.ModuleId, 100);

                Logger.Info(FormatMessage("Apply successfully."));
            }
            catch (Exception ex)
            {
                OnStatusUpdated(TimeZoneConfig.ModuleId, MigrationStatus.MIGRATION_STATUS_ERROR, -1);
                LogHelper.LogError(LogHelper.Logger, "Apply failed :{0}.", ex.Message);
            }
        }

        public override void Abort()
        {
        }
        #endregion

        #region event

        public override event _IMigrationManagerAdapterEvents_OnStatusEventHandler OnStatus;
        public override event _IMigrationManagerAdapterEvents_OnProgressEventHandler OnProgress;
        /// <summary>
        /// OnAESCBCEncrypt and OnAESCBCDecrypt are passed to XmlHelper as the callbacks used when
        /// writing and reading the settings file.
        /// </summary>
        public override event _IMigrationManagerAdapterEvents_AESCBCEncryptEventHandler OnAESCBCEncrypt;
        public override event _IMigrationManagerAdapterEvents_AESCBCDecryptEventHandler OnAESCBCDecrypt;
        #endregion
    }
}

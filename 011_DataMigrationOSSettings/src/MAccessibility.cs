/*
 * Captures the system high contrast setting into an encrypted XML settings file, and applies it
 * back from such a file. Both Capture and Apply work through unmanaged buffers laid out like
 * AccessibilityConfig.HighContrast and pass them to SystemParametersInfo. They report through the
 * OnStatus and OnProgress events: InProgress at 0, then Completed at 100, or Failed with code -1.
 * Exceptions are caught, logged and turned into that Failed status, so callers must watch the
 * events to learn the outcome. The encrypt and decrypt events are never raised here; they are
 * handed to XmlHelper as delegates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using NLog;
using DataMigration.Utilities;
using MigrationTool.Transfer.Core;

namespace DataMigration.OSSettings
{
    /// <summary>
    /// Accessibility capture & apply implement
    /// </summary>
    public class MAccessibility : MTemplate
    {
        protected static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public override string GetModuleID()
        {
            return AccessibilityConfig.ModuleId;
        }

        public override int GetGroup()
        {
            return 0;
        }

        public override MigrationType GetSettingType()
        {
            return MigrationType.MigrationType_Accessibility;
        }

        public override void Capture(string savePath)
        {
            try
            {
                Logger.Info(FormatMessage("Capture enter."));

                OnStatusUpdated(AccessibilityConfig.ModuleId, MigrationStatus.MigrationStatus_InProgress, 0, null);
                OnProgressUpdated(AccessibilityConfig.ModuleId, 0);

                // Checked inside the try, so an empty path ends as a Failed status rather than as
                // an exception thrown to the caller.
                if (String.IsNullOrEmpty(savePath))
                {
                    throw new Exception("SavePath is null or empty.");
                }

                IDictionary<string, string> settings = new Dictionary<string, string>();

                AccessibilityConfig.HighContrast highContrast = new AccessibilityConfig.HighContrast();
                int sizeOfHighContrast = Marshal.SizeOf(highContrast);
                // The buffer is zeroed, and its first four bytes are set to its own length as the
                // Size field before the call.
                IntPtr ptrOfHighContrast = Marshal.AllocHGlobal(sizeOfHighContrast);
                for (int loop = 0; loop < sizeOfHighContrast; loop++)
                {
                    Marshal.WriteByte(ptrOfHighContrast, loop, 0);
                }
                Marshal.WriteInt32(ptrOfHighContrast, sizeOfHighContrast);
                AccessibilityConfig.SystemParametersInfo(AccessibilityConfig.GetHighContrastAction, (uint)sizeOfHighContrast, ptrOfHighContrast, 0);
                // Fields are read back at the struct offsets. The scheme text is copied into a
                // managed string from the pointer stored at offset 8, so the buffer can be freed
                // right after.
                highContrast.Size = (uint)Marshal.ReadInt32(ptrOfHighContrast, 0);
                highContrast.Flags = Marshal.ReadInt32(ptrOfHighContrast, 4);
                highContrast.DefaultScheme = Marshal.PtrToStringUni(Marshal.ReadIntPtr(ptrOfHighContrast, 8));
                Marshal.FreeHGlobal(ptrOfHighContrast);
                // Stored under the highContrast key as text such as "2,S"; Size is not saved.
                settings.Add(AccessibilityConfig.XmlElementAttributeHighContrast, highContrast.Format());
                Logger.Info(FormatMessage("High Contrast value captured."));

                // Completed is reported only after the file is written, so a failure while saving
                // sends Failed alone.
                OnProgressUpdated(AccessibilityConfig.ModuleId, 90);

                string xmlFilePath = Path.Combine(savePath, AccessibilityConfig.ModuleXmlFileName);
                // The file lands in savePath as accessibility.xml, and the encrypt event delegate
                // is given to the helper to protect its contents.
                XmlHelper.SaveSettingsIntoXmlFile(settings, AccessibilityConfig.ModuleId, AccessibilityConfig.ModuleName, xmlFilePath, OnAESCBCEncrypt);

                OnStatusUpdated(AccessibilityConfig.ModuleId, MigrationStatus.MigrationStatus_Completed, 0, null);
                OnProgressUpdated(AccessibilityConfig.ModuleId, 100);
                Logger.Info(FormatMessage("Capture successfully."));
            }
            catch (Exception ex)
            {
                // Nothing is rethrown: the caller sees only the Failed status, and the message
                // goes to the log.
                OnStatusUpdated(AccessibilityConfig.ModuleId, MigrationStatus.MigrationStatus_Failed, -1, null);
                LogHelper.LogError(LogHelper.Logger, "Capture failed:{0}.", ex.Message);
            }
        }

        public override void Apply(string savePath, string configFilePath)
        {
            try
            {
                Logger.Info(FormatMessage("Apply enter."));

                OnStatusUpdated(AccessibilityConfig.ModuleId, MigrationStatus.MigrationStatus_InProgress, 0, null);
                OnProgressUpdated(AccessibilityConfig.ModuleId, 0);

                // A missing file becomes an exception, and so a Failed status.
                if (!CoreLongPathHelper.Instance.FileExists(configFilePath))
                {
                    throw new Exception("configFilePath is invalid.");
                }

                // Both callbacks are passed, the decrypt one to read the protected file.
                IDictionary<string, string> settings =
                    XmlHelper.LoadSettingsFromXmlFile(configFilePath, OnAESCBCEncrypt, OnAESCBCDecrypt);
                if (settings == null || settings.Count <= 0)
                {
                    throw new Exception("settings is null or empty.");
                }

                OnProgressUpdated(AccessibilityConfig.ModuleId, 10);

                AccessibilityConfig.HighContrast highContrast = new AccessibilityConfig.HighContrast();
                // A missing highContrast key makes the indexer throw KeyNotFoundException, and
                // malformed text makes Parse throw ArgumentException; both end in the catch as
                // Failed.
                highContrast =
                    AccessibilityConfig.HighContrast.Parse(settings[AccessibilityConfig.XmlElementAttributeHighContrast]);
                // Both limits are 1048576, which bounds the buffer allocated below and the
                // unmanaged copy of the scheme.
                if (highContrast.Size > 1048576)
                {
                    throw new Exception("High contrast size is out of limitation");
                }
                if (highContrast.DefaultScheme.Length > 1048576)
                {
                    throw new Exception("High contrast default scheme length is out of limitation");
                }
                // The buffer mirrors the struct layout: Size, then Flags, then a pointer to a
                // separate unmanaged UTF-16 copy of the scheme. That makes two allocations to
                // free.
                IntPtr ptrOfHighContrast = Marshal.AllocHGlobal((int)highContrast.Size);
                for (int loop = 0; loop < (int)highContrast.Size; loop++)
                {
                    Marshal.WriteByte(ptrOfHighContrast, loop, 0);
                }
                Marshal.WriteInt32(ptrOfHighContrast, 0, (int)highContrast.Size);
                Marshal.WriteInt32(ptrOfHighContrast, 4, highContrast.Flags);
                IntPtr ptrOfSchemeDefault = Marshal.StringToHGlobalUni(highContrast.DefaultScheme);
                Marshal.WriteIntPtr(ptrOfHighContrast, 8, ptrOfSchemeDefault);
                try
                {
                    // A false return is turned into an exception, so the finally frees both
                    // buffers before the catch reports Failed.
                    if (!AccessibilityConfig.SystemParametersInfo(AccessibilityConfig.SetHighContrastAction, highContrast.Size, ptrOfHighContrast,
                                                                 AccessibilityConfig.WindowsInitiaValue))
                    {
                        throw new Exception("High contrast value apply failed.");
                    }
                    Logger.Info(FormatMessage("High contrast value applied."));
                }
                finally
                {
                    // Both buffers are freed whether or not the set call succeeds.
                    Marshal.FreeHGlobal(ptrOfSchemeDefault);
                    Marshal.FreeHGlobal(ptrOfHighContrast);
                }

                OnStatusUpdated(AccessibilityConfig.ModuleId, MigrationStatus.MigrationStatus_Completed, 0, null);
                OnProgressUpdated(AccessibilityConfig.ModuleId, 100);
                Logger.Info(FormatMessage("Apply successfully."));
            }
            catch (Exception ex)
            {
                OnStatusUpdated(AccessibilityConfig.ModuleId, MigrationStatus.MigrationStatus_Failed, -1, null);
                LogHelper.LogError(LogHelper.Logger, "Apply failed:{0}.", ex.Message);
            }
        }

        /// <summary>
        /// Has no body, so a running Capture or Apply is not stopped.
        /// </summary>
        public override void Abort()
        {

        }

        /// <summary>
        /// Only passed on to XmlHelper; this class never raises the two AES events itself.
        /// </summary>
        public override event _IMigrationManagerAdapterEvents_AESCBCDecryptEventHandler OnAESCBCDecrypt;

        public override event _IMigrationManagerAdapterEvents_AESCBCEncryptEventHandler OnAESCBCEncrypt;

        public override event _IMigrationManagerAdapterEvents_OnProgressEventHandler OnProgress;

        public override event _IMigrationManagerAdapterEvents_OnStatusEventHandler OnStatus;

        #region private methods

        /// <summary>
        /// Uses the runtime type's full name, so a derived class logs under its own name.
        /// </summary>
        private string FormatMessage(string message)
        {
            return String.Format("{0}: {1}", GetType().FullName, message);
        }

        private void OnStatusUpdated(string mid, MigrationStatus status, int errorCode, string message, int userData = 0)
        {
            // The event is copied to a local before the null check, so a handler removed between
            // the check and the call can't lead to a null invocation; with no subscribers the
            // update is dropped.
            var onStatusUpdated = OnStatus;
            if (onStatusUpdated != null)
            {
                onStatusUpdated(mid, status, errorCode, message, userData);
            }
        }

        private void OnProgressUpdated(string mid, int progress)
        {
            // Same local-copy pattern as the status helper; progress values used here are 0, 10,
            // 90 and 100.
            var onProgressUpdated = OnProgress;
            if (onProgressUpdated != null)
            {
                onProgressUpdated(mid, progress);
            }
        }

        #endregion
    }
}

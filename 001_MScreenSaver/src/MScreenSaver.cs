/*
 * Captures the user's screen saver settings into an encrypted XML file and writes such a file back
 * to the registry, as one module driven through the MTemplate overrides. Capture builds a
 * migration root carrying the module id and name, with a screen saver child that
 * ScreenSaverManager fills with the main desktop values and the detail registry trees. It saves
 * the result as screensaver.xml and has it encrypted. Apply decrypts the file for loading, finds
 * the same two nodes and hands them back to ScreenSaverManager. Abort sets a flag that each run
 * checks once, and exceptions are logged rather than rethrown.
 */
using DataMigration.OSSettings;
using DataMigration.Utilities;

using MScreenSaver.ScreenSaver;

using NLog;

using System;
using System.IO;
using System.Xml;

namespace MScreensaver
{
    public class MScreenSaver : MTemplate
    {
        protected static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// The abort flag is set by Abort and reset at the start of each run, and is checked
        /// before a run saves or restores settings.
        /// </summary>
        bool m_abort;
        /// <summary>
        /// Returned by GetModuleID, written as the module id attribute of the captured root, and
        /// sent as the id in status and progress events.
        /// </summary>
        private readonly string _moduleID = "MScreenSaver";

        public MScreenSaver()
        {
            m_abort = false;
        }
        ~MScreenSaver()
        {

        }
        public override string GetModuleID()
        {
            return _moduleID;
        }
        public override int GetGroup()
        {
            return 0;
        }
        public override MigrationType GetSettingType()
        {
            return MigrationType.MigrationType_MScreenSaver;
        }

        public override void Capture(string savePath)
        {
            try
            {
                Logger.Info(GetType().FullName + " :Capture enter.");
                if (savePath == null)
                    return;
                // Cleared so that an Abort raised before this run does not cancel it; a null
                // savePath returns before this, with no status event.
                m_abort = false;
                OnStatus?.Invoke(GetModuleID(), MigrationStatus.MigrationStatus_Info, 0, null, 0);
                XmlDocument xml = new XmlDocument();
                XmlDeclaration head = xml.CreateXmlDeclaration("1.0", "utf-8", null);
                xml.AppendChild(head);
                // The root and child element names are the same constants Apply selects, so both
                // sides must change together.
                XmlElement screensaverRoot = xml.CreateElement(SettingsCommonDef.NODE_MIGRATION);
                xml.AppendChild(screensaverRoot);
                screensaverRoot.SetAttribute(SettingsCommonDef.ATTR_MODULE_ID, GetModuleID());
                screensaverRoot.SetAttribute(SettingsCommonDef.ATTR_NAME, SettingsCommonDef.ATTR_VALUE_MODULE_NAME_SCREENSAVER);

                XmlElement screenSaverNode = xml.CreateElement(SettingsCommonDef.ATTR_VALUE_MODULE_NAME_SCREENSAVER);
                screensaverRoot.AppendChild(screenSaverNode);
                // Main values come first, then the detail trees as further children of the same
                // node; an exception escaping the detail capture ends the run in the catch below,
                // and no file is written.
                ScreenSaverManager.Instance.BackupMainScreenSaverSettingsToXML(ref screenSaverNode);
                ScreenSaverManager.Instance.BackupSaverDetailSettingsToXML(xml,screenSaverNode);
                // This is the only abort check, after the registry was read and before anything
                // reaches disk.
                if (m_abort)
                    return;
                string configFilePath = System.IO.Path.Combine(savePath, "screensaver.xml");
                xml.Save(configFilePath);
                // The file is saved as plain XML and then encrypted in place through the event,
                // which Apply later reverses; the event is raised without a null check, so a
                // handler must be attached.
                OnAESCBCEncrypt(configFilePath);
                Logger.Info(GetType().FullName + " :Capture succeed.");
            }
            catch (Exception ex)
            {
                LogHelper.LogError(LogHelper.Logger, "An error occur when Capturing {0}:{1}", GetType().FullName, ex.Message);
            }
        }
        public override void Apply(string lpszSavePath, string lpszConfigFilePath)
        {
            try
            {
                Logger.Info(GetType().FullName + " :Apply enter.");
                m_abort = false;
                OnStatus?.Invoke(GetModuleID(), MigrationStatus.MigrationStatus_Info, 0, null, 0);
                // Progress goes to 0 here and to 100 only after both restore calls return.
                OnProgressUpdated(_moduleID, 0);

                XmlDocument xml = new XmlDocument();
                // With no resolver, Load does not fetch external DTDs or entities named in the
                // file.
                xml.XmlResolver = null;
                // The file is decrypted in place only for the Load call and re-encrypted right
                // away, even if Load throws.
                OnAESCBCDecrypt(lpszConfigFilePath);
                try
                {
                    xml.Load(lpszConfigFilePath);
                }
                finally
                {
                    OnAESCBCEncrypt(lpszConfigFilePath);
                }
                // A file without the expected root or child ends Apply quietly, with no error
                // logged and progress left at 0.
                XmlNode screensaverRoot = xml.SelectSingleNode(SettingsCommonDef.NODE_MIGRATION);
                if (screensaverRoot == null)
                    return;
                XmlNode screensaverNode = screensaverRoot.SelectSingleNode(SettingsCommonDef.ATTR_VALUE_MODULE_NAME_SCREENSAVER);
                if (screensaverNode == null)
                    return;
                XmlAttributeCollection attrs = screensaverNode.Attributes;
                if (attrs == null)
                    return;
                if (m_abort)
                    return;
                // Main values are restored before the detail trees. A failure in either call ends
                // Apply in the catch below, so progress 100 is not reported.
                ScreenSaverManager.Instance.RestoreMainScreenSaverSettingsFromXML(attrs);
                ScreenSaverManager.Instance.RestoreSaverDetailSettingsFromXML(screensaverNode);
                OnProgressUpdated(_moduleID, 100);
                Logger.Info(GetType().FullName + " :Apply succeed.");
            }
            catch (Exception ex)
            {
                LogHelper.LogError(LogHelper.Logger, "An error occur when Applying {0}:{1}", GetType().FullName, ex.Message);
            }
        }

        /// <summary>
        /// Only sets the flag; a run already past its single abort check goes on to the end.
        /// </summary>
        public override void Abort()
        {
            m_abort = true;
        }

        void OnProgressUpdated(string mid, int progress)
        {
            OnProgress?.Invoke(mid, progress);
        }

        public override event _IMigrationManagerAdapterEvents_AESCBCDecryptEventHandler OnAESCBCDecrypt;
        public override event _IMigrationManagerAdapterEvents_AESCBCEncryptEventHandler OnAESCBCEncrypt;
        public override event _IMigrationManagerAdapterEvents_OnProgressEventHandler OnProgress;
        public override event _IMigrationManagerAdapterEvents_OnStatusEventHandler OnStatus;
    }
}

/*
 * Moves a computer's description and name between machines through an XML file. Capture reads the
 * srvcomment value under the LanmanServer Parameters key of HKLM and the current machine name,
 * writes both as attributes of /migration/description, then raises OnAESCBCEncrypt on that file.
 * Apply raises OnAESCBCDecrypt on the file it is given and loads it, then raises OnAESCBCEncrypt
 * again. It writes the description back to the registry and sets the NetBIOS and DNS host names
 * from the saved name. Both methods log any exception instead of rethrowing it, and Apply reports
 * progress through OnProgress at 0, 20 and 100.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using Microsoft.Win32;
using NLog;
using DataMigration.Utilities;
using MigrationTool.Transfer.Core;

namespace DataMigration.OSSettings
{
    /// <summary>
    /// The module's identity is fixed: ID MComputerDescription, group 0 and the
    /// COMPUTERDESCRIPTIONSETTING type.
    /// </summary>
    public class MComputerDescription : MTemplate
    {
        private readonly string _kModuleID = "MComputerDescription";
        /// <summary>
        /// Capture writes this name under the save path, while Apply reads whatever config path it
        /// is handed.
        /// </summary>
        private const string MODULE_XML_NAME = "computerdescription.xml";
        protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private bool m_abort;

        /// <summary>
        /// Capture and Apply invoke the encrypt and decrypt events directly, so they expect a
        /// handler to be attached. Apply loads the same path right after decrypting it, so the
        /// handlers work on the file at the given path.
        /// </summary>
        public override event _IMigrationManagerAdapterEvents_AESCBCDecryptEventHandler OnAESCBCDecrypt;
        public override event _IMigrationManagerAdapterEvents_AESCBCEncryptEventHandler OnAESCBCEncrypt;
        public override event _IMigrationManagerAdapterEvents_OnProgressEventHandler OnProgress;
        public override event _IMigrationManagerAdapterEvents_OnStatusEventHandler OnStatus;

        public MComputerDescription()
        {
            m_abort = false;
        }

        ~MComputerDescription()
        {

        }

        public override string GetModuleID()
        {
            return _kModuleID;
        }

        public override int GetGroup()
        {
            return 0;
        }

        public override MigrationType GetSettingType()
        {
            return MigrationType.COMPUTERDESCRIPTIONSETTING;
        }

        public override void Capture(string lpszSavePath)
        {
            try
            {
                Logger.Info("MComputerDescription::Capture enter.");

                string sDescripttion = "";
                const string sSubKey = @"System\CurrentControlSet\Services\LanmanServer\Parameters";
                const string sFieldName = "srvcomment";

                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(sSubKey))
                {
                    // A missing key or value leaves the description empty. A non-string value
                    // would make the cast throw, and the catch would log it.
                    if (key != null) sDescripttion = (string)(key.GetValue(sFieldName)) ?? "";
                }

                string sPCName = "";
                sPCName = Environment.MachineName;
                // FileMode.Create overwrites an earlier capture at the same path.
                FileStream writerFile = new FileStream(Path.Combine(lpszSavePath, MODULE_XML_NAME), FileMode.Create);
                XmlTextWriter writer = new XmlTextWriter(writerFile, Encoding.UTF8);
                // Produces <migration id="MComputerDescription"
                // name="computerdescription"><description pcdescription="..."
                // pcname="..."/></migration>, the shape Apply queries through
                // /migration/description.
                writer.WriteStartDocument();
                writer.WriteStartElement("migration");
                writer.WriteAttributeString("id", _kModuleID);
                writer.WriteAttributeString("name", "computerdescription");
                writer.WriteStartElement("description");
                writer.WriteAttributeString("pcdescription", sDescripttion);
                writer.WriteAttributeString("pcname", sPCName);
                writer.WriteEndElement();
                writer.WriteEndElement();
                // The writer and stream are closed before encryption so the whole document is on
                // disk when the handler reads it.
                writer.Close();
                writerFile.Close();

                OnAESCBCEncrypt(Path.Combine(lpszSavePath, MODULE_XML_NAME));

                Logger.Info("MComputerDescription::Capture succeed.");
            }
            catch (Exception e)
            {
                DataMigration.Utilities.LogHelper.LogError(DataMigration.Utilities.LogHelper.Logger, "Capture computer setting error! Exception message: " + e.Message);
            }
        }


        public override void Apply(string lpszSavePath, string lpszConfigFilePath)
        {
            try
            {
                Logger.Info("MComputerDescription::Apply enter.");

                OnProgressUpdated(_kModuleID, 0);

                //处理xml文件解密
                if (CoreLongPathHelper.Instance.FileExists(lpszConfigFilePath))
                {
                    OnAESCBCDecrypt(lpszConfigFilePath);
                }
                else
                {
                    DataMigration.Utilities.LogHelper.LogError(DataMigration.Utilities.LogHelper.Logger, "xml file not exits: " + lpszConfigFilePath);
                    return;
                }


                string sDescripttion = "";
                string sPCName = "";

                OnProgressUpdated(_kModuleID, 20);

                XmlDocument XMLDoc = new XmlDocument();
                // A null resolver stops Load from fetching external DTDs or entities that the file
                // references.
                XMLDoc.XmlResolver = null;
                try
                {
                    XMLDoc.Load(lpszConfigFilePath);
                }
                finally
                {
                    // Re-encrypts the same path so the settings file is left encrypted, as it was
                    // found, even if Load throws.
                    OnAESCBCEncrypt(lpszConfigFilePath);
                }
                XmlElement xmlele1 = (XmlElement)XMLDoc.SelectSingleNode("/migration/description");

                if (xmlele1 != null)
                {
                    sDescripttion = xmlele1.GetAttribute("pcdescription") == null ? "" : xmlele1.GetAttribute("pcdescription");
                    sPCName = xmlele1.GetAttribute("pcname") ?? "";


                    const string sSubKey = @"System\CurrentControlSet\Services\LanmanServer\Parameters";

                    const string sFieldName = "srvcomment";

                    // CreateSubKey opens the key or creates it if absent, so the write still
                    // succeeds on a machine without it.
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey(sSubKey))
                    {
                        if (key != null)
                            key.SetValue(sFieldName, sDescripttion);
                    }

                }
                else
                {
                    DataMigration.Utilities.LogHelper.LogError(DataMigration.Utilities.LogHelper.Logger, "xml element \"/migration/description\" is null!");
                }

                // Both the NetBIOS and the DNS host name are set to the same saved name. These
                // calls sit outside the element check and run after the registry write.
                InvokeHelper.SetComputerNameEx(InvokeHelper.COMPUTER_NAME_FORMAT.ComputerNamePhysicalNetBIOS, sPCName);
                InvokeHelper.SetComputerNameEx(InvokeHelper.COMPUTER_NAME_FORMAT.ComputerNamePhysicalDnsHostname, sPCName);

                Logger.Info("MComputerDescription::Apply succeed.");

                OnProgressUpdated(_kModuleID, 100);
            }
            catch (Exception ex)
            {
                DataMigration.Utilities.LogHelper.LogError(DataMigration.Utilities.LogHelper.Logger, "Apply computer setting error! Exception message: " + ex.Message);
            }
        }

        public override void Abort()
        {
            m_abort = true;
        }


        /// <summary>
        /// The event is copied to a local first, so a handler removed between the null check and
        /// the call cannot cause a null invocation.
        /// </summary>
        private void OnProgressUpdated(string mid, int progress)
        {
            _IMigrationManagerAdapterEvents_OnProgressEventHandler eventHandler = OnProgress;
            if (eventHandler != null)
                eventHandler(mid, progress);
        }


    }
}

using System.Collections.Generic;
using System.Xml;

namespace DataMigration.OSSettings
{
    /// <summary>
    /// The settings file of a module that keeps its values as name/value pairs:
    /// &lt;migration id="module" name="Name"&gt;&lt;settings name1="value1" .../&gt;&lt;/migration&gt;.
    /// </summary>
    public static class XmlHelper
    {
        private const string NODE_SETTINGS = "settings";

        public static void SaveSettingsIntoXmlFile(IDictionary<string, string> settings, string moduleId, string moduleName, string filePath,
            _IMigrationManagerAdapterEvents_AESCBCEncryptEventHandler encrypt)
        {
            XmlDocument doc = new XmlDocument();
            doc.AppendChild(doc.CreateXmlDeclaration("1.0", "utf-8", null));
            XmlElement root = doc.CreateElement(SettingsCommonDef.NODE_MIGRATION);
            root.SetAttribute(SettingsCommonDef.ATTR_MODULE_ID, moduleId);
            root.SetAttribute(SettingsCommonDef.ATTR_NAME, moduleName);
            doc.AppendChild(root);
            XmlElement node = doc.CreateElement(NODE_SETTINGS);
            foreach (var setting in settings)
            {
                node.SetAttribute(setting.Key, setting.Value);
            }
            root.AppendChild(node);
            doc.Save(filePath);
            encrypt?.Invoke(filePath);
        }

        /// <summary>
        /// Decrypts the file, reads its pairs and encrypts it again.
        /// </summary>
        public static IDictionary<string, string> LoadSettingsFromXmlFile(string filePath,
            _IMigrationManagerAdapterEvents_AESCBCEncryptEventHandler encrypt, _IMigrationManagerAdapterEvents_AESCBCDecryptEventHandler decrypt)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            decrypt?.Invoke(filePath);
            try
            {
                doc.Load(filePath);
            }
            finally
            {
                encrypt?.Invoke(filePath);
            }
            var settings = new Dictionary<string, string>();
            XmlNode node = doc.SelectSingleNode(SettingsCommonDef.NODE_MIGRATION + "/" + NODE_SETTINGS);
            if (node != null)
            {
                foreach (XmlAttribute attr in node.Attributes)
                {
                    settings[attr.Name] = attr.Value;
                }
            }
            return settings;
        }
    }
}

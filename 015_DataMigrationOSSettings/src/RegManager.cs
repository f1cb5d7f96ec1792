using System.Xml;
using Microsoft.Win32;

namespace SettingTemplate.Common
{
    /// <summary>
    /// Copies single registry values into XML attributes of the same name and back.
    /// </summary>
    public static class RegManager
    {
        public enum RegValueType
        {
            DWORD,
            SZ,
        }

        /// <summary>
        /// Adds attribute valueName to node with the value's text; a missing value adds nothing.
        /// </summary>
        public static void CopyKeyValue(string valueName, ref RegistryKey key, ref XmlElement node)
        {
            object value = key.GetValue(valueName);
            if (value != null)
            {
                node.SetAttribute(valueName, value.ToString());
            }
        }

        /// <summary>
        /// Writes attribute valueName of attrs to root\subKey; a missing attribute writes nothing.
        /// A DWORD whose text is no number is written as a string, as such values are kept on
        /// Windows.
        /// </summary>
        public static void SetKeyValue(RegistryKey root, string subKey, string valueName, XmlAttributeCollection attrs, RegValueType type)
        {
            XmlAttribute attr = attrs[valueName];
            if (attr == null)
            {
                return;
            }
            using (RegistryKey key = root.CreateSubKey(subKey))
            {
                int number;
                if (type == RegValueType.DWORD && int.TryParse(attr.Value, out number))
                {
                    key.SetValue(valueName, number, RegistryValueKind.DWord);
                }
                else
                {
                    key.SetValue(valueName, attr.Value, RegistryValueKind.String);
                }
            }
        }

        public static string GetKeyValueString(string valueName, ref RegistryKey key)
        {
            return key.GetValue(valueName)?.ToString();
        }

        public static void SetRegValueString(RegistryKey root, string subKey, string valueName, string value)
        {
            using (RegistryKey key = root.CreateSubKey(subKey))
            {
                key.SetValue(valueName, value, RegistryValueKind.String);
            }
        }
    }
}

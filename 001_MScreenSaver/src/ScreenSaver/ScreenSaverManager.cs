/*
 * Reads and writes the current user's screen saver registry settings through one lazily created
 * shared instance. The four main values under Control Panel\Desktop are passed between the
 * registry and the screen saver XML node by RegManager helpers. The Screensavers and Photo Viewer
 * Slideshow keys are copied as whole trees. Each key becomes an element, each named value an
 * attribute whose text is the value kind, a colon and the value, and each subkey a nested child
 * element. Restore walks the same tree, parses each attribute back into a typed value, and opens
 * or creates every key before writing into it. Spaces in names and values are swapped for a marker
 * token so registry names can serve as XML names.
 */
using Microsoft.Win32;

using NLog;

using SettingTemplate.Common;

using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

using static SettingTemplate.Common.RegManager;

namespace MScreenSaver.ScreenSaver
{
    class ScreenSaverManager
    {
        protected static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();
        private static ScreenSaverManager _instance;
        private static readonly object _instance_lock = new object();

        /// <summary>
        /// Key under HKEY_CURRENT_USER that holds the four main values named below.
        /// </summary>
        private const string SubKey_OtherOS = @"Control Panel\Desktop";
        private const string SubValue_SaverActive = @"ScreenSaveActive";
        private const string SubValue_IsSecure = @"ScreenSaverIsSecure";
        private const string SubValue_TimeOut = @"ScreenSaveTimeOut";
        private const string SubValue_SCRNSAVE = @"SCRNSAVE.EXE";

        private const string ExportFileNameScreensavers = @"Screensavers.reg";
        private const string ExportFileNameSlideshow = @"Slideshow.reg";

        /// <summary>
        /// The two trees copied in full by the detail backup and restore, both under
        /// HKEY_CURRENT_USER.
        /// </summary>
        private const string RegPathScreenSaverDetailSetting = @"Software\Microsoft\Windows\CurrentVersion\Screensavers";
        private const string RegPathSlideshowSetting = @"Software\Microsoft\Windows Photo Viewer\Slideshow";

        private const string LabelEncryptedPIDL = @"""EncryptedPIDL""=""";
        private const string LabelEndOfEncryptedPIDL = @"""";

        /// <summary>
        /// Double-checked lock: the outer null test skips the lock once the instance exists, and
        /// the inner one stops two threads that both saw null from each creating an instance.
        /// </summary>
        public static ScreenSaverManager Instance
        {
            get
            {
                if(_instance == null)
                {
                    lock(_instance_lock)
                    {
                        if(_instance == null)
                        {
                            _instance = new ScreenSaverManager();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// If Control Panel\Desktop is missing, the node gets none of the four values; any
        /// exception is logged at Info level and swallowed, so Capture still goes on to the detail
        /// trees.
        /// </summary>
        public void BackupMainScreenSaverSettingsToXML(ref XmlElement screensaverNode)
        {
            try
            {
                RegistryKey CUKey = Registry.CurrentUser;
                RegistryKey subKey = CUKey.OpenSubKey(SubKey_OtherOS);
                if(subKey != null)
                {
                    RegManager.CopyKeyValue(SubValue_SaverActive, ref subKey, ref screensaverNode);
                    RegManager.CopyKeyValue(SubValue_IsSecure, ref subKey, ref screensaverNode);
                    RegManager.CopyKeyValue(SubValue_TimeOut, ref subKey, ref screensaverNode);
                    RegManager.CopyKeyValue(SubValue_SCRNSAVE, ref subKey, ref screensaverNode);
                }
                subKey?.Close();
                CUKey.Close();
            }
            catch(Exception)
            {
                Logger.Info("BackupMainScreenSaverSettingsToXML exception");
            }
        }

        /// <summary>
        /// Unlike the backup, exceptions here are logged and rethrown, which makes Apply skip the
        /// detail restore and the final progress report. The three flags and the timeout are passed
        /// with the DWORD type, and the screen saver path with the string type.
        /// </summary>
        public void RestoreMainScreenSaverSettingsFromXML(XmlAttributeCollection attrs)
        {
            try
            {
                RegManager.SetKeyValue(Registry.CurrentUser, SubKey_OtherOS, SubValue_SaverActive, attrs, RegManager.RegValueType.DWORD);
                RegManager.SetKeyValue(Registry.CurrentUser, SubKey_OtherOS, SubValue_IsSecure, attrs, RegManager.RegValueType.DWORD);
                RegManager.SetKeyValue(Registry.CurrentUser, SubKey_OtherOS, SubValue_TimeOut, attrs, RegManager.RegValueType.DWORD);
                RegManager.SetKeyValue(Registry.CurrentUser, SubKey_OtherOS, SubValue_SCRNSAVE, attrs, RegManager.RegValueType.SZ);
            }
            catch(Exception)
            {
                Logger.Info("RestoreMainScreenSaverSettingsFromXML exception");
                throw;
            }
        }

        /// <summary>
        /// XML names cannot contain spaces, so each space becomes the marker; "Adapter ID" becomes
        /// "AdapterL_M_A_S_P_A_C_EID". Other characters pass through unchanged, and one that XML
        /// names reject makes CreateElement or SetAttribute throw, ending the capture.
        /// </summary>
        string ConvertToXmlStringFromRegString(string regString)
        {
            return regString.Replace(" ", "L_M_A_S_P_A_C_E");
        }

        /// <summary>
        /// Exact inverse of the step above, used during restore on element names, attribute names
        /// and value text.
        /// </summary>
        string ConvertToRegStringFromXmlString(string xmlString)
        {
            return xmlString.Replace("L_M_A_S_P_A_C_E", " ");
        }
        /// <summary>
        /// Adds one element named elementName under root, fills it from the key at regPath and
        /// recurses into its subkeys. It returns false when an argument is missing or the key does
        /// not exist, and in that case nothing is added. RestoreSaverDetailSettingsFromXML looks up
        /// the element by this name, not by the registry path.
        /// </summary>
        private bool CaptureParticularReg(XmlDocument xml, XmlElement root, string regPath, string elementName)
        {
            bool bResult = false;
            if(xml == null || root == null || string.IsNullOrEmpty(elementName))
            {
                Logger.Error("CaptureElement::params cannot be null!");
                return bResult;
            }
            // The key is opened read-only, and the using takes the following if statement as its
            // body.
            using(RegistryKey regKey = Registry.CurrentUser.OpenSubKey(regPath))
            if(regKey != null)
            {
                string xmlSafeNodeName = ConvertToXmlStringFromRegString(elementName);
                XmlElement xmlNode = xml.CreateElement(xmlSafeNodeName);
                root.AppendChild(xmlNode);
                // The unnamed default value has an empty name, so it is never captured.
                foreach(string valueName in regKey.GetValueNames())
                {
                    if(!string.IsNullOrEmpty(valueName))
                    {
                        RegistryValueKind kind = regKey.GetValueKind(valueName);
                        // Environment variables stay unexpanded, so an ExpandString holding
                        // %SystemRoot% is stored and later restored with the variable text itself.
                        object value = regKey.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                        string strValue = string.Empty;
                        if(value != null)
                        {
                            {
                                // The kind prefix and its colon lead the text: a DWORD of 600
                                // becomes "DWord:600", binary data becomes Base64 text, and
                                // restore splits at the first colon to recover the kind.
                                switch(kind)
                                {
                                    case RegistryValueKind.DWord:
                                        strValue = $@"DWord:{value.ToString()}";
                                        break;
                                    case RegistryValueKind.String:
                                        strValue = $@"String:{value.ToString()}";
                                        break;
                                    case RegistryValueKind.Binary:
                                        {
                                            byte[] m_bytes = (byte[])value;
                                            strValue = $@"Binary:{Convert.ToBase64String(m_bytes)}";
                                        }
                                        break;
                                    case RegistryValueKind.MultiString:
                                        {
                                            string[] m_res = (string[])value;
                                            string strMulti = null;
                                            // Items are joined with two tabs, and
                                            // FromMultipleString splits on the same pair. Empty
                                            // items are kept, because only the very first item
                                            // starts the string. {"a","b"} becomes
                                            // "a\t\tb".
                                            foreach(string v in m_res)
                                            {
                                                if(strMulti == null)
                                                {
                                                    strMulti = v;
                                                }
                                                else
                                                {
                                                    strMulti = $"{strMulti}\t\t{v}";
                                                }
                                            }
                                            strValue = $@"MultiString:{strMulti}";
                                        }
                                        break;
                                    case RegistryValueKind.ExpandString:
                                        strValue = $@"ExpandString:{value.ToString()}";
                                        break;
                                    case RegistryValueKind.QWord:
                                        strValue = $@"QWord:{value.ToString()}";
                                        break;
                                    // Kinds not listed leave strValue empty; the attribute is
                                    // still written with an empty value, and restore skips it
                                    // because it has no colon.
                                    case RegistryValueKind.Unknown:
                                    case RegistryValueKind.None:
                                    default:
                                        break;
                                }
                            }
                            // Value text is escaped too, so "String:My Pictures" is stored as
                            // "String:MyL_M_A_S_P_A_C_EPictures".
                            var xmlSafeValue = ConvertToXmlStringFromRegString(strValue);
                            string xmlSafeKeyName = ConvertToXmlStringFromRegString(valueName);
                            xmlNode.SetAttribute(xmlSafeKeyName, xmlSafeValue);
                        }
                    }
                }
                // Subkeys become nested child elements through the recursive helper, which repeats
                // the value conversion above at each level.
                foreach(string subKeyName in regKey.GetSubKeyNames())
                {
                    using(var subKey = regKey.OpenSubKey(subKeyName))
                    {
                        CaptureParticularRegAndSubKey(xml, xmlNode, subKey, subKeyName);
                    }
                }
                regKey.Close();
                bResult = true;
            }
            return bResult;
        }

        /// <summary>
        /// Both trees are attempted even if the first fails, and each failure is logged on its own.
        /// The result is true only if both keys existed, and Capture does not look at it, so a
        /// missing key does not stop the capture.
        /// </summary>
        public bool BackupSaverDetailSettingsToXML(XmlDocument xml, XmlElement root)
        {
            bool bResult = false;

            bool bSucScreenSavers = this.CaptureParticularReg(xml, root, RegPathScreenSaverDetailSetting, "RegPathScreenSaverDetailSetting");
            bResult = this.CaptureParticularReg(xml, root, RegPathSlideshowSetting, "RegPathSlideshowSetting");
            if(!bSucScreenSavers) Logger.Error("CaptureScreenSaverDetailSettings Capture RegPathScreenSaverDetailSetting failed");
            if(!bResult) Logger.Error("CaptureScreenSaverDetailSettings Capture RegPathSlideshowSetting failed");
            return bSucScreenSavers & bResult;
        }

        /// <summary>
        /// Same conversion as CaptureParticularReg, but for a key that is already open and with no
        /// argument checks. It calls itself for each subkey, so the XML nesting matches the
        /// registry depth.
        /// </summary>
        private void CaptureParticularRegAndSubKey(XmlDocument xml, XmlElement node, Microsoft.Win32.RegistryKey key, string subKeyName)
        {
            string xmlSafeNodeName = ConvertToXmlStringFromRegString(subKeyName);
            XmlElement xmlNode = xml.CreateElement(xmlSafeNodeName);
            node.AppendChild(xmlNode);
            foreach(string valueName in key.GetValueNames())
            {
                if(!string.IsNullOrEmpty(valueName))
                {
                    RegistryValueKind kind = key.GetValueKind(valueName);
                    object value = key.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                    string strValue = string.Empty;
                    if(value != null)
                    {
                        switch(kind)
                        {
                            case RegistryValueKind.DWord:
                                strValue = $@"DWord:{value.ToString()}";
                                break;
                            case RegistryValueKind.String:
                                strValue = $@"String:{value.ToString()}";
                                break;
                            case RegistryValueKind.Binary:
                                {
                                    byte[] m_bytes = (byte[])value;
                                    strValue = $@"Binary:{Convert.ToBase64String(m_bytes)}";
                                }
                                break;
                            case RegistryValueKind.MultiString:
                                {
                                    string[] m_res = (string[])value;
                                    string strMulti = null;
                                    foreach(string v in m_res)
                                    {
                                        if(strMulti == null)
                                        {
                                            strMulti = v;
                                        }
                                        else
                                        {
                                            strMulti = $"{strMulti}\t\t{v}";
                                        }
                                    }
                                    strValue = $@"MultiString:{strMulti}";
                                    break;
                                }
                            case RegistryValueKind.ExpandString:
                                strValue = $@"ExpandString:{value.ToString()}";
                                break;
                            case RegistryValueKind.QWord:
                                strValue = $@"QWord:{value.ToString()}";
                                break;
                            case RegistryValueKind.Unknown:
                            case RegistryValueKind.None:
                            default:
                                break;
                        }
                        var xmlSafeValue = ConvertToXmlStringFromRegString(strValue);
                        string xmlSafeKeyName = ConvertToXmlStringFromRegString(valueName);
                        xmlNode.SetAttribute(xmlSafeKeyName, xmlSafeValue);
                    }
                }
            }
            foreach(string subKeyName1 in key.GetSubKeyNames())
            {
                using(Microsoft.Win32.RegistryKey subKey = key.OpenSubKey(subKeyName1))
                {
                    CaptureParticularRegAndSubKey(xml, xmlNode, subKey, subKeyName1);
                }
            }
        }

        /// <summary>
        /// Splits at the first colon only and keeps the colon with the kind, so "String:C:\Pics"
        /// gives "String:" and "C:\Pics". It returns null for empty text or text with no colon.
        /// </summary>
        private string[] SplitRegValueInParticularFormat(string str)
        {
            if(string.IsNullOrEmpty(str))
            {
                return null;
            }
            int pos = str.IndexOf(":");
            if(pos == -1)
            {
                return null;
            }
            return new string[] { str.Substring(0, pos + 1), str.Substring(pos + 1) };
        }

        /// <summary>
        /// Returns null for an empty string; the caller then writes an empty array instead.
        /// </summary>
        private string[] FromMultipleString(string multipleString)
        {
            if(string.IsNullOrEmpty(multipleString))
            {
                return null;
            }
            string[] split = new string[] { "\t\t" };
            return multipleString.Split(split, StringSplitOptions.None);
        }

        /// <summary>
        /// Writes each attribute of node as a value of regKey, then each child element as a subkey,
        /// and recurses into it. Values in the registry that the XML lacks are left in place. It
        /// returns false only for a null argument.
        /// </summary>
        private bool RestoreParticularElement(XmlNode node, RegistryKey regKey)
        {
            bool bResult = false;
            if(node == null || regKey == null)
            {
                Logger.Error("ApplyElement parameter cannot be null");
                return bResult;
            }
            if(node.Attributes != null)
            {
                foreach(XmlAttribute attr in node.Attributes)
                {
                    // The split runs on the escaped text, whose kind prefix contains no marker;
                    // the name and value are unescaped afterwards.
                    string[] parsedRegKeyValue = this.SplitRegValueInParticularFormat(attr.Value);
                    if(parsedRegKeyValue != null && parsedRegKeyValue.Length == 2)
                    {
                        string regFormat = parsedRegKeyValue[0];
                        string tmpKeyValue = parsedRegKeyValue[1];
                        string regKeyValue = this.ConvertToRegStringFromXmlString(tmpKeyValue);
                        string regName = this.ConvertToRegStringFromXmlString(attr.Name);
                        // Adapter ID values are skipped at every level of the tree.
                        if(regName != "Adapter ID")
                        {
                            // A prefix other than these six writes nothing for that attribute.
                            switch(regFormat)
                            {
                                case "DWord:":
                                    {
                                        // Parses the decimal text written at capture; text that is
                                        // not a valid Int32 throws, and the exception passes
                                        // through the restore into Apply's catch, so progress 100
                                        // is not reported.
                                        var result = Convert.ToInt32(regKeyValue);
                                        regKey.SetValue(regName, result, RegistryValueKind.DWord);
                                    }
                                    break;
                                case "String:":
                                    regKey.SetValue(regName, regKeyValue, RegistryValueKind.String);
                                    break;
                                case "Binary:":
                                    {
                                        byte[] m_result = Convert.FromBase64String(regKeyValue);
                                        if(m_result == null)
                                        {
                                            continue;
                                        }
                                        regKey.SetValue(regName, m_result, RegistryValueKind.Binary);
                                    }
                                    break;
                                case "MultiString:":
                                    {
                                        string[] res = this.FromMultipleString(regKeyValue);
                                        // "a\t\tb" comes back as {"a","b"}; a captured empty list
                                        // and a list of one empty string both come back as an
                                        // empty array.
                                        regKey.SetValue(regName, res ?? new string[0], RegistryValueKind.MultiString);
                                    }
                                    break;
                                case "ExpandString:":
                                    regKey.SetValue(regName, regKeyValue, RegistryValueKind.ExpandString);
                                    break;
                                case "QWord:":
                                    {
                                        var result = Convert.ToInt64(regKeyValue);
                                        regKey.SetValue(regName, result, RegistryValueKind.QWord);
                                    }
                                    break;
                            }
                        }
                    }
                }
            }
            if(node.ChildNodes != null)
            {
                foreach(XmlNode subNode in node.ChildNodes)
                {
                    string sName = this.ConvertToRegStringFromXmlString(subNode.Name);
                    RegistryKey subKey = null;
                    // Subkeys are opened writable so values can be set in them, and CreateSubKey
                    // runs only when the subkey is missing.
                    if((subKey = regKey.OpenSubKey(sName, true)) == null)
                    {
                        subKey = regKey.CreateSubKey(sName);
                    }
                    if(subKey != null)
                    {
                        using(subKey)
                        {
                            this.RestoreParticularElement(subNode, subKey);
                        }
                    }
                }
            }
            bResult = true;
            return bResult;
        }

        /// <summary>
        /// Looks up the two elements by the names CaptureParticularReg gave them and skips either
        /// one if it is missing. Each key is opened writable or created before its tree is written.
        /// Exceptions from the restore are not caught here.
        /// </summary>
        public bool RestoreSaverDetailSettingsFromXML(XmlNode element)
        {
            bool bResult = false;
            var screensaversNodes = element.SelectSingleNode("RegPathScreenSaverDetailSetting");
            if(screensaversNodes != null)
            {
                RegistryKey regKey = Registry.CurrentUser.OpenSubKey(RegPathScreenSaverDetailSetting, true);
                if(regKey == null)
                {
                    // CreateSubKey also creates any missing parent keys along the path.
                    regKey = Registry.CurrentUser.CreateSubKey(RegPathScreenSaverDetailSetting);
                }
                if(regKey != null)
                {
                    using(regKey)
                    {
                        this.RestoreParticularElement(screensaversNodes, regKey);
                    }
                }
            }
            var slideShowNodes = element.SelectSingleNode("RegPathSlideshowSetting");
            if(slideShowNodes != null)
            {
                RegistryKey regKey = Registry.CurrentUser.OpenSubKey(RegPathSlideshowSetting, true);
                if(regKey == null)
                {
                    regKey = Registry.CurrentUser.CreateSubKey(RegPathSlideshowSetting);
                }
                if(regKey != null)
                {
                    using(regKey)
                    {
                        this.RestoreParticularElement(slideShowNodes, regKey);
                    }
                }
            }
            return bResult;
        }

        /// <summary>
        /// Microsoft is a little crazy
        /// </summary>
        private void FixMicrosoftLittleCrazyOfPIDL(string regFilePath)
        {
            try
            {
                List<string> curContents = new List<string>(File.ReadAllLines(regFilePath));
                bool bEncryptedPIDL = false;
                for(int i = 0 ; i < curContents.Count ;)
                {
                    if(bEncryptedPIDL)
                    {
                        if(curContents[i] == LabelEndOfEncryptedPIDL)
                        {
                            bEncryptedPIDL = false;
                        }
                        curContents[i - 1] += curContents[i];
                        curContents.RemoveAt(i);
                        continue;
                    }
                    if(curContents[i].StartsWith(LabelEncryptedPIDL))
                    {
                        bEncryptedPIDL = true;
                    }
                    i++;
                }
                foreach(var str in curContents)
                {
                    File.WriteAllLines(regFilePath, curContents.ToArray());
                }
            }
            catch(Exception)
            {
                Logger.Info("FixMicrosoftLittleCrazyOfPIDL exception");
            }
        }

        /// <summary>
        /// Adapter ID is written by os
        /// </summary>
        private void RemoveAdapterIDInRegExportFile(string regFilePath)
        {
            try
            {
                List<string> curContents = new List<string>(File.ReadAllLines(regFilePath));
                for(int i = 0 ; i < curContents.Count ;)
                {
                    if(curContents[i].StartsWith(@"""Adapter ID"""))
                    {
                        curContents.RemoveAt(i);
                        continue;
                    }
                    i++;
                }
                foreach(var str in curContents)
                {
                    File.WriteAllLines(regFilePath, curContents.ToArray());
                }
            }
            catch(Exception)
            {
                Logger.Info("RemoveAdapterIDInRegExportFile exception");
            }
        }
    }
}

/*
 * Copies the current user's persistent network drive mappings from the registry into an encrypted
 * XML file on capture, and writes them back into the registry on apply. Capture reads each subkey
 * of HKEY_CURRENT_USER\Network into a MappedDriverInfo, writes one driver element per entry under
 * a drivers element, saves the file and raises the encrypt event on it. Apply raises the decrypt
 * event, loads the XML, re-encrypts it, rebuilds the list and creates registry keys only for drive
 * letters that are free now and have no key yet. Status and progress events bracket both passes,
 * and handlers for the encrypt, decrypt and progress events must be attached first because they
 * are invoked without a null check.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using DataMigration.Utilities;
using DataMigration.OSSettings;
using Microsoft.Win32;
using System.IO;
using NLog;

namespace DataMigration.OSSettings
{
    /// <summary>
    /// One mapping as read from a Network subkey or from a driver element; on capture, a registry
    /// value that is absent leaves its string field null or its number field 0.
    /// </summary>
    class MappedDriverInfo//mapped driver info
    {
        /// <summary>
        /// Subkey name on capture, driver attribute on apply; only its first character becomes the
        /// drive letter when restoring.
        /// </summary>
        public string strLabel;
        public string strRemotePath;
        public string strProviderName;
        public string strUserName;
        public uint dwConnectionType;
        public uint dwDeferFlags;
        public uint dwProviderType;
    }

    /// <summary>
    /// Migration module for mapped drives, driven by the host through Capture and Apply and
    /// reporting back through the four events declared below.
    /// </summary>
    public class MMappedDrivers : MTemplate
    {
        public MMappedDrivers()
    	{
            m_abort = false;
        }

        /// <summary>
        /// The same constant is written as the module id attribute of the XML root and is passed as
        /// the key of every status and progress event.
        /// </summary>
        public override string GetModuleID()
        {
            return _moduleID;
        }

        public override MigrationType GetSettingType()
        {
            return MigrationType.MOD_MAPPEDDRIVER;
        }
                
        //terminate migration process
        public override void Abort()
        {
            m_abort = true;
        }
        
        /// <summary>
        /// A null path logs and returns before any event fires; any exception thrown below,
        /// including one from the save or from an encrypt handler, is logged here and not rethrown,
        /// so the caller never sees a failure.
        /// </summary>
        public override void Capture(string lpszSavePath)
        {
            try
            {
                Logger.Info("CModuleMappedDrivers::Capture enter.");
                
                if (lpszSavePath == null)
                {
                    LogHelper.LogError(LogHelper.Logger, 
                        "CModuleMappedDrivers::Capture : Invalid params.");
                    return;
                }

                //send Verify status to UI for UI displaying
                OnStatus?.Invoke(this.GetModuleID(), MigrationStatus.MIG_RUNNING, 0, null, 0);
                // Progress jumps from 0 straight to 100 with no steps in between, and the 100 is
                // sent whatever CaptureMappedDrivers returns.
                OnProgress(this.GetModuleID(), 0);
                
                //capture all mapped drivers and save config
                CaptureMappedDrivers(lpszSavePath, GetModuleID());

                OnProgress(this.GetModuleID(), 100);
                Logger.Info("CModuleMappedDrivers::Capture succeed.");
            }
            catch (Exception e)
            {
                LogHelper.LogError(LogHelper.Logger, "An error occur when Setting a dword Reg Value: {0}", e.Message);
            }
        }

        // when migrate, this function will be called.
        private bool CaptureMappedDrivers(string lpszSavePath, string moduleID)
        {
            Logger.Info("enter.");
            bool bResult = true;
            if (lpszSavePath == null)
            {
                bResult = false;
                return bResult;
            }

            XmlDocument doc = new XmlDocument();
            XmlDeclaration xmlDeclaration = doc.CreateXmlDeclaration("1.0", "utf-8", null);
            doc.AppendChild(xmlDeclaration);

            // The root element is what ApplyMappedDrivers looks up first, so its name and this
            // nesting must match the lookup there.
            XmlElement nodeModule = doc.CreateElement(SettingsCommonDef.NODE_MIGRATION);
            doc.AppendChild(nodeModule);

            nodeModule.SetAttribute(SettingsCommonDef.ATTR_MODULE_ID, this.GetModuleID());
            nodeModule.SetAttribute(SettingsCommonDef.ATTR_NAME, SettingsCommonDef.ATTR_VALUE_MODULE_NAME_MAPPEDDRIVERS);

            //add setting item info node to module node
            List<MappedDriverInfo> driverInfoList = new List<MappedDriverInfo>();
            // A false result does not stop the save; a partial or empty list is still written out.
            if (!CaptureDriversList(ref driverInfoList))
            {
                bResult = false;
            }

            // The drivers element is created even for an empty list, because ApplyMappedDrivers
            // returns false when this section is missing.
            XmlElement driversListNode = doc.CreateElement(SECTIONNAME_DRIVERS);
            nodeModule.AppendChild(driversListNode);
            
            //save driver list
            foreach (MappedDriverInfo driverInfo in driverInfoList)
            {
                XmlElement driverNode = doc.CreateElement(SECTIONNAME_DRIVE);
                driverNode.SetAttribute(ATTR_LABEL, driverInfo.strLabel);
                driverNode.SetAttribute(ATTR_PROVIDERNAME, driverInfo.strProviderName);
                driverNode.SetAttribute(ATTR_REMOTEPATH, driverInfo.strRemotePath);
                driverNode.SetAttribute(ATTR_USERNAME, driverInfo.strUserName);
                // Numbers are written as decimal text with ToString so that ApplyMappedDrivers can
                // read them back with uint.Parse.
                driverNode.SetAttribute(ATTR_CONNECTIONTYPE, driverInfo.dwConnectionType.ToString());
                driverNode.SetAttribute(ATTR_DEFERFLAGS, driverInfo.dwDeferFlags.ToString());
                driverNode.SetAttribute(ATTR_PROVIDERTYPE, driverInfo.dwProviderType.ToString());
                
                driversListNode.AppendChild(driverNode);
            }

            // The file name is fixed, so each capture into the same folder replaces the previous
            // file.
            string strMiscFullPath = Path.Combine(lpszSavePath, this.moduleXmlPath);
            doc.Save(strMiscFullPath);

            // Encryption runs in place on the saved file; the handler gets only the path.
            this.OnAESCBCEncrypt(strMiscFullPath);
            return bResult;
        }

        /// <summary>
        /// Clears the list, then adds one entry per subkey of the Network key, with the subkey name
        /// as the label; a missing Network key returns false with the list empty. An exception
        /// partway, for example from uint.Parse, ends the loop and returns false, but the entries
        /// added before it stay in the list and are saved by the caller.
        /// </summary>
        private bool CaptureDriversList(ref List<MappedDriverInfo> driverInfoList)
        {
            bool bResult = true;
            driverInfoList.Clear();

            try
            {
                RegistryKey currentUser = Registry.CurrentUser;
                RegistryKey rKey = currentUser.OpenSubKey(this.SubKeyMappedDrivers);
                if (rKey == null)
                {
                    currentUser.Close();
                    return false;
                }
                
                string[] strSubKeyNameArray = rKey.GetSubKeyNames();
                foreach(string strSubKeyName in strSubKeyNameArray)
                {
                    // Each subkey is disposed at the end of its own iteration by the using block.
                    using (RegistryKey subKey = rKey.OpenSubKey(strSubKeyName))
                    {
                        if (subKey != null) //一般不会为空
                        {
                            MappedDriverInfo driverInfo = new MappedDriverInfo();
                            
                            driverInfo.strLabel = strSubKeyName; 
                            
                            object objTmp = subKey.GetValue(this.ATTR_PROVIDERNAME);
                            if(objTmp != null)
                            {
                                driverInfo.strProviderName = objTmp.ToString();
                            }
                            
                            objTmp = subKey.GetValue(this.ATTR_REMOTEPATH);
                            if(objTmp != null)
                            {
                                driverInfo.strRemotePath = objTmp.ToString();
                            }

                            objTmp = subKey.GetValue(this.ATTR_USERNAME);
                            if(objTmp != null)
                            {
                                driverInfo.strUserName = objTmp.ToString();
                            }
                            
                            objTmp = subKey.GetValue(this.ATTR_CONNECTIONTYPE);
                            if(objTmp != null)
                            {
                                // Registry DWORD values come back as boxed numbers, so they go
                                // through their text form into uint.
                                driverInfo.dwConnectionType = uint.Parse(objTmp.ToString());
                            }
                            
                            objTmp = subKey.GetValue(this.ATTR_DEFERFLAGS);
                            if(objTmp != null)
                            {
                                driverInfo.dwDeferFlags = uint.Parse(objTmp.ToString());
                            }
                            
                            objTmp = subKey.GetValue(this.ATTR_PROVIDERTYPE);
                            if(objTmp != null)
                            {
                                driverInfo.dwProviderType = uint.Parse(objTmp.ToString());
                            }

                            driverInfoList.Add(driverInfo);
                        }
                    }
                }

                rKey.Close();
                currentUser.Close();
            }
            catch(Exception e)
            {
                 LogHelper.LogError(LogHelper.Logger, 
                    "An error occur when capturring driver list:{0}", e.Message);
                
                bResult = false;
            }

            return bResult;
        }
    
        //  lpszSavexmlPath = SavePath("\migration")
        // lpszConfigFilePath = SavePath("\migration")("\util.xml")
        // this function will be called when recover
        public override void Apply(string lpszSavePath, string lpszConfigFilePath)
        {
            try
            {
                Logger.Info("CModuleMappedDrivers::Apply enter.");

                if (lpszConfigFilePath == null)
                {
                    LogHelper.LogError(LogHelper.Logger, 
                        "CModuleMappedDrivers::Apply : Invalid params.");
                    return;
                }

                //send Verify status to UI for UI displaying
                OnStatus?.Invoke(this.GetModuleID(), MigrationStatus.MIG_RUNNING, 0, null, 0);
                OnProgress(this.GetModuleID(), 0);

                //Apply All Drive List 
                if (!ApplyMappedDrivers(lpszConfigFilePath))
                {
                    LogHelper.LogError(LogHelper.Logger,
                        "CModuleMappedDrivers::Apply : applying mapped drivers failed.");
                    return;
                }

                OnProgress(this.GetModuleID(), 100);
                Logger.Info("CModuleMappedDrivers::Apply succeed.");
            }
            catch (Exception e)
            {
                LogHelper.LogError(LogHelper.Logger,
                                   "An error occur when applying mapped driver :{0}", e.Message);
                return;
            }
        }
        
        // 通过xml文件配置区段中的记录所有盘映射来自动映射盘符
        //strSaveXmlPath = SavePath("\migration")("\xxx.xml")
        private bool ApplyMappedDrivers(string lpszConfigFilePath)
        {
            if (lpszConfigFilePath == null)
            {
                return false;
                
            }

            //describe mapped driver info
            List<MappedDriverInfo> driverInfoList = new List<MappedDriverInfo>();

            //need to decrypt config file before Load
            this.OnAESCBCDecrypt(lpszConfigFilePath);

            XmlDocument doc = new XmlDocument();
            // With no resolver, Load does not fetch DTDs or entities that the document refers to
            // outside itself.
            doc.XmlResolver = null;
            try
            {
                doc.Load(lpszConfigFilePath);
            }
            finally
            {
                //need to encrypt config file after Load
                this.OnAESCBCEncrypt(lpszConfigFilePath);
            }

            XmlNode nodeModule = doc.SelectSingleNode(SettingsCommonDef.NODE_MIGRATION);
            if (null == nodeModule)
            {
                return false;
            }

            XmlNode driversListNode = nodeModule.SelectSingleNode(this.SECTIONNAME_DRIVERS);
            if (null == driversListNode)
            {
                return false;
            }

            // Nodes such as comments have null Attributes, so the check below skips them without
            // touching the list.
            XmlNodeList listChildNode = driversListNode.ChildNodes;
            if (listChildNode == null)
            {
                return false;
            }
            
            for (int i = 0; i < listChildNode.Count; i++)
            {
                // A fresh object per element, so a skipped element leaves nothing half-filled in
                // the list.
                MappedDriverInfo driverInfo = new MappedDriverInfo();

                XmlNode nodeItem = listChildNode[i];
                if (nodeItem == null)
                {
                    continue;
                }

                XmlAttributeCollection attrCol = nodeItem.Attributes;
                if (null == attrCol)
                {
                    continue;
                }

                XmlAttribute attr;
                string attrValueStr;

                attr = attrCol[this.ATTR_LABEL];
                if (null == attr)
                {
                    continue;
                }
                attrValueStr = attr.Value;
                if (null == attrValueStr)
                {
                    continue;
                }

                driverInfo.strLabel = attrValueStr;

                attr = attrCol[this.ATTR_PROVIDERNAME];
                if (null == attr)
                {
                    continue;
                }
                attrValueStr = attr.Value;
                if (null == attrValueStr)
                {
                    continue;
                }

                driverInfo.strProviderName = attrValueStr;

                attr = attrCol[this.ATTR_REMOTEPATH];
                if (null == attr)
                {
                    continue;
                }
                attrValueStr = attr.Value;
                if (null == attrValueStr)
                {
                    continue;
                }

                driverInfo.strRemotePath = attrValueStr ;

                attr = attrCol[this.ATTR_USERNAME];
                if (null == attr)
                {
                    continue;
                }
                attrValueStr = attr.Value;
                if (null == attrValueStr)
                {
                    continue;
                }

                driverInfo.strUserName = attrValueStr;

                attr = attrCol[this.ATTR_CONNECTIONTYPE];
                if (null == attr)
                {
                    continue;
                }
                attrValueStr = attr.Value;
                if (null == attrValueStr)
                {
                    continue;
                }

                driverInfo.dwConnectionType = uint.Parse(attrValueStr);

                attr = attrCol[this.ATTR_DEFERFLAGS];
                if (null == attr)
                {
                    continue;
                }
                attrValueStr = attr.Value;
                if (null == attrValueStr)
                {
                    continue;
                }

                driverInfo.dwDeferFlags = uint.Parse(attrValueStr);

                attr = attrCol[this.ATTR_PROVIDERTYPE];
                if (null == attr)
                {
                    continue;
                }
                attrValueStr = attr.Value;
                if (null == attrValueStr)
                {
                    continue;
                }

                driverInfo.dwProviderType = uint.Parse(attrValueStr);

                driverInfoList.Add(driverInfo);
            }

            // An empty list still returns true through ApplyDriverList, so an empty drivers
            // section counts as success.
            return ApplyDriverList(ref driverInfoList);
        }

        /// <summary>
        /// Returns true at once for an empty list. The in-use drive mask is read once, before the
        /// loop, so if two entries share a letter, the first creates the registry key and the
        /// second is skipped by the existing-key check. An exception in any entry, such as an empty
        /// label, stops all remaining entries and returns false.
        /// </summary>
        private bool ApplyDriverList(ref List<MappedDriverInfo> driverInfoList)
        {
            bool bResult = true;

            if (driverInfoList.Count == 0)
            {
                bResult = true;
                return bResult;
            }

            try
            {
                int dwLogicalDrivers = (int)InvokeHelper.GetLogicalDrives();
                foreach (MappedDriverInfo driverInfo in driverInfoList)
                {
                    // An empty label makes the index 0 lookup below throw, which ends the whole
                    // loop through the catch.
                    string strLabel = driverInfo.strLabel;//Driver Label
                    // Only the first character of the subkey name is used as the drive letter, so
                    // a key named "Z" (or "z") gives 'Z' = 90.
                    int dwDriveLetter = char.ToUpperInvariant(strLabel.ToCharArray()[0]);//駆動子
                    // GetLogicalDrives returns a bitmask with bit 0 for A and bit 25 for Z, so 'Z'
                    // (90) - 65 = 25 tests 1 << 25. Only drive letters not in use on this machine
                    // are restored.
                    if ((dwLogicalDrivers & (int)Math.Pow(2, dwDriveLetter - 65)) == 0) //if this driver is not exist, then add a new one
                    {
                        //1 add driver info to the registry
                        string strRegPath = this.SubKeyMappedDrivers + "\\" + strLabel;
                        // An existing key is left alone even when its letter is not live now, so a
                        // mapping already configured on this machine is never overwritten.
                        RegistryKey currentUser = Registry.CurrentUser;
                        RegistryKey rKey = currentUser.OpenSubKey(strRegPath, RegistryKeyPermissionCheck.ReadSubTree);
                        if (rKey != null)
                        {
                            rKey.Close();
                            currentUser.Close();
                            continue;
                        }

                        // The key is created only when the letter is free and no key exists; a
                        // null result skips the entry.
                        rKey = currentUser.CreateSubKey(strRegPath, RegistryKeyPermissionCheck.ReadWriteSubTree);
                        if (rKey == null)
                        {
                            continue;
                        }

                        // RemotePath, ProviderName and UserName are written as string values,
                        // which XML attributes always provide here.
                        rKey.SetValue(this.ATTR_REMOTEPATH, driverInfo.strRemotePath);

                        // A captured 0, which is also what a value absent at capture time becomes,
                        // is replaced by a fixed default; any other value is copied as a DWORD.
                        if (driverInfo.dwConnectionType != 0x00)
                        {
                            rKey.SetValue(this.ATTR_CONNECTIONTYPE, driverInfo.dwConnectionType,
                            RegistryValueKind.DWord);
                        }
                        else
                        {
                            rKey.SetValue(this.ATTR_CONNECTIONTYPE, 0x00000001,
                            RegistryValueKind.DWord);
                        }

                        // The same zero-means-default rule, with its own fixed default.
                        if (driverInfo.dwDeferFlags != 0x00)
                        {
                            rKey.SetValue(this.ATTR_DEFERFLAGS, driverInfo.dwDeferFlags,
                            RegistryValueKind.DWord);
                        }
                        else
                        {
                            rKey.SetValue(this.ATTR_DEFERFLAGS, 0x00000004,
                            RegistryValueKind.DWord);
                        }

                        // The same zero-means-default rule, with its own fixed default.
                        if (driverInfo.dwProviderType != 0x00)
                        {
                            rKey.SetValue(this.ATTR_PROVIDERTYPE, driverInfo.dwProviderType,
                            RegistryValueKind.DWord);
                        }
                        else
                        {
                            rKey.SetValue(this.ATTR_PROVIDERTYPE, 0x00020000,
                            RegistryValueKind.DWord);
                        }
                        
                        rKey.SetValue(this.ATTR_PROVIDERNAME, driverInfo.strProviderName);
                        rKey.SetValue(this.ATTR_USERNAME, driverInfo.strUserName);
                        
                        // The drive mask is not read again after this write, so later entries are
                        // still checked against the mask taken before the loop.
                        rKey.Close();
                    }
                }
            }
            catch(Exception e)
            {
                 LogHelper.LogError(LogHelper.Logger, 
                    "An error occur when applying applying driver list :{0}", e.Message);
                
                bResult = false;
            }

            return bResult;
        }
        
        #region event implements
        /// <summary>
        /// The host supplies these handlers; the encrypt and decrypt handlers receive a file path
        /// and change that file in place.
        /// </summary>
        public override event _IMigrationManagerAdapterEvents_AESCBCDecryptEventHandler OnAESCBCDecrypt;
        public override event _IMigrationManagerAdapterEvents_AESCBCEncryptEventHandler OnAESCBCEncrypt;
        public override event _IMigrationManagerAdapterEvents_OnProgressEventHandler OnProgress;
        public override event _IMigrationManagerAdapterEvents_OnStatusEventHandler OnStatus;
        #endregion

        #region field define
        protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private const string _moduleID = "MMappedDrivers"; 

        private bool m_abort;

        /// <summary>
        /// Path under HKEY_CURRENT_USER whose subkeys, one per mapped drive, are read on capture
        /// and created on apply.
        /// </summary>
        private readonly string SubKeyMappedDrivers = @"Network";

        /// <summary>
        /// Names of the container element and of each child element in the XML file; both passes
        /// must use the same pair.
        /// </summary>
        private readonly string SECTIONNAME_DRIVERS = @"drivers";

        private readonly string SECTIONNAME_DRIVE = @"driver";
        
        /// <summary>
        /// Label is only an XML attribute; in the registry the label is the subkey name itself.
        /// </summary>
        private readonly string ATTR_LABEL = @"Label";
        
        /// <summary>
        /// These names serve both as registry value names and as XML attribute names, so one rename
        /// changes both formats at once.
        /// </summary>
        private readonly string ATTR_PROVIDERNAME = @"ProviderName";
        
        private readonly string ATTR_REMOTEPATH = @"RemotePath";
        
        private readonly string ATTR_USERNAME = @"UserName";

        private readonly string ATTR_CONNECTIONTYPE = @"ConnectionType";

        private readonly string ATTR_DEFERFLAGS = @"DeferFlags";

        private readonly string ATTR_PROVIDERTYPE = @"ProviderType";

        /// <summary>
        /// Joined to the save folder on capture; on apply the full path arrives as the config file
        /// path instead.
        /// </summary>
        private readonly string moduleXmlPath = @"mappeddrivers.xml";
        #endregion
    }
}

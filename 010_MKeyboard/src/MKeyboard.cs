/*
 * Migration module that saves the keyboard settings to an XML file and later restores them from
 * it. Capture builds a document with a root element that carries the module id and one child
 * element holding the four values as attributes. It saves the document under the given folder and
 * then asks the host, through an event, to encrypt the file in place. Apply decrypts the given
 * file, loads it, re-encrypts it, reads back whichever attributes are present and hands them to
 * Keyboard.Apply, reporting progress 0 and 100. Both methods log any exception and swallow it, so
 * the host gets no exception from them.
 */
using System;

using System.IO;
using System.Xml;
using DataMigration.Utilities;
using DataMigration.OSSettings;

using MKeyboard.Keyboard;

namespace MKeyboard
{
    public class MKeyboard : MTemplate
    {

        #region Fields
        /// <summary>
        /// Capture always writes this name under savePath; Apply loads whatever full path the host
        /// passes, which need not end in this name.
        /// </summary>
        public const string MODULE_XML_NAME = "keyboard.xml";

        protected static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Written into the root element by Capture and passed as the module identifier to status
        /// and progress events.
        /// </summary>
        private readonly string _moduleID = "MKeyboard";

        private bool m_abort;
        #endregion

        #region Events
        /// <summary>
        /// Host-supplied handlers that encrypt or decrypt a file in place, given its path.
        /// </summary>
        public override event _IMigrationManagerAdapterEvents_AESCBCDecryptEventHandler OnAESCBCDecrypt;

        public override event _IMigrationManagerAdapterEvents_AESCBCEncryptEventHandler OnAESCBCEncrypt;

        public override event _IMigrationManagerAdapterEvents_OnProgressEventHandler OnProgress;

        public override event _IMigrationManagerAdapterEvents_OnStatusEventHandler OnStatus;
        #endregion

        #region Constructor

        public MKeyboard()
        {
            m_abort = false;
        }

        ~MKeyboard()
        {

        }

        #endregion

        #region Properties

        private static MKeyboard keyboard = null;
        private static readonly object locker = new object();
        /// <summary>
        /// The lock ensures only one shared instance is created even when several threads read
        /// Instance at once; the public constructor can still create separate instances.
        /// </summary>
        public static MKeyboard Instance
        {
            get
            {
                lock (locker)
                {
                    //如果类的实例不存在则创建，否则直接返回
                    if (keyboard == null)
                    {
                        keyboard = new MKeyboard();
                    }
                    return keyboard;
                }
            }
        }
        #endregion

        #region Methods

        ///<summary>
        ///获取模块名称
        ///</summary>
        ///<returns>返回模块名称</returns>
        public override string GetModuleID()
        {
            return _moduleID;
        }

        /// <summary>
        /// 返回键盘参数编号
        /// </summary>
        public override int GetGroup()
        {
            return 0;
        }

        /// <summary>
        /// 返回迁移类型编号
        /// </summary>
        public override MigrationType GetSettingType()
        {
            return MigrationType.European_Asian_Special_Setting_Keyboard;
        }

        /// <summary>
        /// 捕获
        /// </summary>
        /// <param name="savePath">要保存的主路径</param>
        public override void Capture(string savePath)
        {
            try
            {
                Logger.Info(this.GetType().FullName + " :Capture enter.");
                // A null save path returns silently, before any status event fires and without
                // writing a file.
                if (savePath == null)
                {
                    return;
                }

                // Capture and Apply both clear the abort flag at their start.
                m_abort = false;
                // The encrypt/decrypt events are raised without a null check, so a host that does
                // not subscribe to them gets a NullReferenceException, which the catch below logs.
                if (OnStatus != null) OnStatus(this.GetModuleID(), MigrationStatus.Blue, 0, null, 0);
                //1.新建xml节点

                //1.1 xml声明
                XmlDocument xmlDoc = new XmlDocument();
                // Declares UTF-8 so that Save writes the file with a matching encoding header.
                XmlDeclaration xmldecl = xmlDoc.CreateXmlDeclaration("1.0", "utf-8", null);
                xmlDoc.AppendChild(xmldecl);

                //1.2 根节点
                XmlElement xmlRoot = xmlDoc.CreateElement(SettingsCommonDef.NODE_MIGRATION);
                xmlDoc.AppendChild(xmlRoot);
                xmlRoot.SetAttribute(SettingsCommonDef.ATTR_MODULE_ID, GetModuleID());
                xmlRoot.SetAttribute(SettingsCommonDef.ATTR_NAME, SettingsCommonDef.ATTR_VALUE_MODULE_NAME_KEYBOARD);

                //1.3 构造键盘参数节点
                XmlElement xmlKeyBoard = xmlDoc.CreateElement(SettingsCommonDef.ATTR_VALUE_MODULE_NAME_KEYBOARD);
                xmlRoot.AppendChild(xmlKeyBoard);
                //获取键盘参数到结构体

                KeyboardInfo KBInfo;
                // If this throws, Keyboard.Capture has already logged the error; the catch below
                // logs it again, and no file is written because Save has not run yet.
                global::MKeyboard.Keyboard.Keyboard.Capture(out KBInfo);

                // Values are stored as decimal strings, for example a speed of 31 becomes the
                // attribute KeyboardSpeed="31".
                xmlKeyBoard.SetAttribute(global::MKeyboard.Keyboard.Keyboard.ATTR_KEYBOARD_SPEED, KBInfo.KeyboardSpeed.ToString());
                xmlKeyBoard.SetAttribute(global::MKeyboard.Keyboard.Keyboard.ATTR_KEYBOARD_DELAY, KBInfo.KeyboardDelay.ToString());
                xmlKeyBoard.SetAttribute(global::MKeyboard.Keyboard.Keyboard.ATTR_CARET_BLINK_TIME, KBInfo.CaretBlinkTime.ToString());
                xmlKeyBoard.SetAttribute(global::MKeyboard.Keyboard.Keyboard.ATTR_CURSOR_BLINK_RATE, KBInfo.CursorBlinkRate);

                //2.保存到磁盘
                string pathSave = Path.Combine(savePath, MODULE_XML_NAME);
                // Save must come before encryption because the encrypt handler works on the file
                // at this path; an existing file of the same name is overwritten.
                xmlDoc.Save(pathSave);

                // 加密
                OnAESCBCEncrypt(pathSave);

                Logger.Info(this.GetType().FullName + " :Capture succeed.");
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, so the host sees no exception and no failure
                // status.
                LogHelper.LogError(LogHelper.Logger, @"An error occur when Capturing {0}:{1}", this.GetType().FullName, e.Message);
            }
        }

        /// <summary>
        /// 应用键盘设置，KeyboardDelay、KeyboardSpeed、CursorBlinkRate、CaretBlinkTime
        /// </summary>
        /// <param name="lpszSavePath"> </param>
        /// <param name="lpszConfigFilePath">打开Xml路径文件名</param>
        public override void Apply(string lpszSavePath, string lpszConfigFilePath)
        {
            try
            {
                Logger.Info(this.GetType().FullName + " :Apply enter.");

                m_abort = false;
                if (OnStatus != null) OnStatus(this.GetModuleID(), MigrationStatus.Blue, 0, null, 0);

                // Progress 0 is reported before the file is touched; Capture reports no progress
                // at all.
                OnProgressUpdated(_moduleID, 0);

                XmlDocument xmlDoc = new XmlDocument();
                // With no resolver, Load does not fetch external resources such as DTDs referenced
                // by the file.
                xmlDoc.XmlResolver = null;

                // 解密
                OnAESCBCDecrypt(lpszConfigFilePath);
                try
                {
                xmlDoc.Load(lpszConfigFilePath);                
                }
                finally
                {
                    // The file is decrypted in place, read, then encrypted again straight away, so it
                    // never stays decrypted on disk, even if Load throws.
                    OnAESCBCEncrypt(lpszConfigFilePath);
                }

                // The root name matches what Capture writes. A missing root, child or attribute
                // set returns quietly, so neither the 100% progress report nor the success log
                // happens.
                XmlNode root = xmlDoc.SelectSingleNode(SettingsCommonDef.NODE_MIGRATION);
                if (root == null)
                {
                    return;
                }

                XmlNode xmlAdvance = root.SelectSingleNode(SettingsCommonDef.ATTR_VALUE_MODULE_NAME_KEYBOARD);
                if (xmlAdvance == null)
                {
                    return;
                }

                XmlAttributeCollection xac = xmlAdvance.Attributes;
                if (xac == null)
                {
                    return;
                }
                // Attributes absent from the file leave 0 or null in kbInfo, and those defaults
                // are still passed to Keyboard.Apply.
                KeyboardInfo kbInfo = new KeyboardInfo();
                XmlAttribute xatmp = null;
                xatmp = xac[global::MKeyboard.Keyboard.Keyboard.ATTR_KEYBOARD_DELAY];
                if (xatmp != null)
                {
                    // Parse throws on non-numeric text, for example "fast". That exception reaches
                    // the outer catch before Keyboard.Apply runs, so nothing is written to the
                    // system.
                    kbInfo.KeyboardDelay = Int32.Parse(xatmp.Value);
                }
                xatmp = xac[global::MKeyboard.Keyboard.Keyboard.ATTR_KEYBOARD_SPEED];
                if (xatmp != null)
                {
                    kbInfo.KeyboardSpeed = Int32.Parse(xatmp.Value);
                }
                xatmp = xac[global::MKeyboard.Keyboard.Keyboard.ATTR_CARET_BLINK_TIME];
                if (xatmp != null)
                {
                    // UInt32.Parse also rejects negative text such as "-1", again skipping the
                    // whole apply.
                    kbInfo.CaretBlinkTime = UInt32.Parse(xatmp.Value);
                }
                xatmp = xac[global::MKeyboard.Keyboard.Keyboard.ATTR_CURSOR_BLINK_RATE];
                if (xatmp != null)
                {
                    kbInfo.CursorBlinkRate = xatmp.Value;
                }
                //写入键盘参数
                global::MKeyboard.Keyboard.Keyboard.Apply(kbInfo);

                // Reached only when every step above succeeded.
                OnProgressUpdated(_moduleID, 100);

                Logger.Info(this.GetType().FullName + " :Apply succeed.");
            }
            catch (Exception e)
            {
                LogHelper.LogError(LogHelper.Logger, @"An error occur when Applying {0}:{1}", this.GetType().FullName, e.Message);
            }
        }

        /// <summary>
        /// 取消设置
        /// </summary>
        public override void Abort()
        {
            // Only sets the flag; each later call to Capture or Apply resets it to false.
            m_abort = true;
        }

        private void OnProgressUpdated(string mid, int progress)
        {
            // Copying the delegate first means that a handler removed between the null check and
            // the call cannot cause a null invocation.
            var progressChanged = this.OnProgress;
            if (progressChanged != null)
            {
                progressChanged(mid, progress);
            }
        }
        #endregion
    }
}

/*
 * Backs up and restores the machine's printer configuration by running the Windows PrintBrm.exe
 * tool hidden and waiting for it to finish. Capture exports printers to a backup file under the
 * save folder, writes a small printer.xml with only migration attributes, and hands that XML to
 * the encryption handler. Apply decrypts and loads the XML, re-encrypts it, and then runs PrintBrm
 * in restore mode against the backup file under the save path. Status and progress go out through
 * events, and Abort only sets a flag.
 */
using System;
using System.IO;
using System.Xml;
using System.Diagnostics;
using DataMigration.OSSettings;
using DataMigration.Utilities;
using NLog;

namespace MPrinter
{
    public class MPrinter : MTemplate
    {
        protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        #region Events   
        /// <summary>
        /// Reset to false when Capture or Apply starts and set to true by Abort.
        /// </summary>
        private bool m_abort;


        public override event _IMigrationManagerAdapterEvents_AESCBCDecryptEventHandler OnAESCBCDecrypt;
        public override event _IMigrationManagerAdapterEvents_AESCBCEncryptEventHandler OnAESCBCEncrypt;
        public override event _IMigrationManagerAdapterEvents_OnProgressEventHandler OnProgress;
        public override event _IMigrationManagerAdapterEvents_OnStatusEventHandler OnStatus;
        #endregion

        private readonly string _moduleID = "MPrinter";

        private readonly String AttriPrinterBackupFilePath = "PinterExportFilePath";
        /// <summary>
        /// Capture and Apply both combine this with their save folder, so the restore reads the
        /// file the backup wrote; for example, C:\mig gives C:\mig\printer\backup.printerExport.
        /// </summary>
        private readonly String PrinterBackupFileRelativePath = "printer\\backup.printerExport";

        public MPrinter()
        {
            m_abort = false;
        }

        ~MPrinter() { }

        #region IModuleBase 成员

        public override String GetModuleID()
        {
            return _moduleID;
        }

        public override int GetGroup()
        {
            return 0;
        }

        public override MigrationType GetSettingType()
        {
            return MigrationType.MigrationType_Printer;
        }

        public override void Capture(String savePath)
        {
            Logger.Info(GetType().FullName + " :Capture enter.");

            // A null path returns before any status event fires or any file is written.
            if (savePath == null)
            {
                return;
            }

            m_abort = false;
            OnStatus?.Invoke(GetModuleID(), MigrationStatus.STATUS_PROGRESSUPDATED, 0, null, 0);

            XmlDocument doc = new XmlDocument();
            XmlDeclaration xmlDeclaration = doc.CreateXmlDeclaration("1.0", "utf-8", null);
            doc.AppendChild(xmlDeclaration);

            XmlElement root = doc.CreateElement(SettingsCommonDef.NODE_MIGRATION);
            doc.AppendChild(root);
            root.SetAttribute(SettingsCommonDef.ATTR_MODULE_ID, GetModuleID());
            root.SetAttribute(SettingsCommonDef.ATTR_NAME, SettingsCommonDef.ATTR_VALUE_MODULE_NAME_PRINTER);

            XmlElement printerRootNode = doc.CreateElement(SettingsCommonDef.ATTR_VALUE_MODULE_NAME_PRINTER);
            root.AppendChild(printerRootNode);

            // The tool path comes from the windir variable, so on a typical install it resolves to
            // C:\Windows\System32\spool\tools\PrintBrm.exe.
            String fileName = Path.Combine(Environment.GetEnvironmentVariable("windir"), "System32\\spool\\tools\\PrintBrm.exe");
            // Creates the printer subfolder that the backup file goes into; the call does nothing
            // if the folder already exists.
            Directory.CreateDirectory(Path.Combine(savePath, "printer"));
            String backPath =Path.Combine(savePath,PrinterBackupFileRelativePath);
            // Removes any earlier export so PrintBrm writes a fresh one, and does not throw when
            // no file exists.
            File.Delete(backPath);
            // -B asks for a backup to the -F file, and the path is quoted in case it has spaces;
            // tool failures are only logged, so Capture goes on and still writes the XML.
            RunExeHiddenSyn(fileName, "-B -F \"" + backPath + "\"");

            string configFilePath = Path.Combine(savePath, "printer.xml");
            // The XML holds only the migration root and an empty printer element; the printer data
            // itself is in the backup file.
            doc.Save(configFilePath);

            OnAESCBCEncrypt(configFilePath);
            Logger.Info(GetType().FullName + " :Capture succeed.");
        }

        public override void Apply(String lpszSavePath, String lpszConfigFilePath)
        {
            try
            {
                Logger.Info(GetType().FullName + " :Apply enter.");
                m_abort = false;
                OnStatus?.Invoke(GetModuleID(), MigrationStatus.STATUS_PROGRESSUPDATED, 0, null, 0);
                OnProgressUpdated(_moduleID, 0);

                XmlDocument doc = new XmlDocument();
                //解密配置文件信息
                OnAESCBCDecrypt(lpszConfigFilePath);
                //加载配置文件
                try
                {
                    // The loaded document is only parsed, not read further, so this step only
                    // checks that the decrypted file is valid XML.
                    doc.Load(lpszConfigFilePath);
                }
                finally
                {
                    // The config file is encrypted again right after loading, even if loading
                    // fails, so it is left on disk in the same encrypted form Capture produced.
                    OnAESCBCEncrypt(lpszConfigFilePath);
                }

                String fileName = Path.Combine(Environment.GetEnvironmentVariable("windir"), "System32\\spool\\tools\\PrintBrm.exe");
                String backPath = Path.Combine(lpszSavePath, PrinterBackupFileRelativePath);
                // -R restores from the backup under lpszSavePath, which Apply takes separately
                // from the config file path.
                RunExeHiddenSyn(fileName, "-R -F \"" + backPath + "\"");

                OnProgressUpdated(_moduleID, 100);
                Logger.Info(GetType().FullName + " :Apply succeed.");
            }
            catch (Exception ex)
            {
                LogHelper.LogError(
                    LogHelper.Logger, "An error occur when Applying {0}:{1}",
                   GetType().FullName, ex.Message);
                // The error is logged and rethrown so the caller sees it, but PrintBrm failures
                // never get here because RunExeHiddenSyn catches them itself.
                throw;
            }

        }

        /// <summary>
        /// 隐藏方式启动程序，同步等待完成
        /// </summary>
        /// <param name="filePath">程序路径</param>
        /// <param name="argument">参数字符串</param>
        private void RunExeHiddenSyn(String filePath, String argument)
        {
            try
            {
                using (Process p = new Process())
                {
                    p.StartInfo.UseShellExecute = false;
                    p.StartInfo.FileName = filePath;
                    p.StartInfo.Arguments = argument;
                    p.StartInfo.CreateNoWindow = true;
                    p.StartInfo.RedirectStandardOutput = true;

                    p.Start();
                    // Standard output is read to the end before WaitForExit, so a full pipe cannot
                    // stall the tool; all its output goes into one log entry.
                    Logger.Info(p.StandardOutput.ReadToEnd());
                    p.WaitForExit();
                }
            }
            catch (Exception ex)
            {
                // Errors such as a missing executable are only logged, and the tool's exit code is
                // never checked.
                Logger.Error(ex.Message);
            }
        }

        public override void Abort()
        {
            m_abort = true;
        }
        #endregion

        #region IModuleUI 成员

        /// <summary>
        /// Raises OnProgress only when there is a subscriber; Apply reports 0 at its start and 100
        /// at its end.
        /// </summary>
        private void OnProgressUpdated(string mid, int progress)
        {
            if (OnProgress != null)
            {
                OnProgress(mid, progress);
            }
        }
        #endregion
    }
}

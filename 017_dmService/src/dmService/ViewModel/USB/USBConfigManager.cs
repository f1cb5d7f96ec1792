using System;
using System.IO;
using DataMigration.Utilities.Helper;
using DMigration.NamedPipeProtocol;

namespace dmService.ViewModel.USB
{
    /// <summary>
    /// Reads and writes the JSON config of one backup folder on a USB drive
    /// (&lt;drive&gt;\&lt;folder&gt;\config.json). A folder without a readable config is no backup.
    /// </summary>
    public class USBConfigManager
    {
        private static NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        private const string ConfigFileName = "config.json";

        private string rootFolderPath;

        public USBJsonConfig usbJsonConfig { get; private set; }

        public USBConfigManager(string usbDriver, string rootFolderName)
        {
            UpdateUSB(usbDriver, rootFolderName);
        }

        private string ConfigFilePath { get { return Path.Combine(rootFolderPath, ConfigFileName); } }

        /// <summary>
        /// The same backup folder seen on another drive letter after the drive came back.
        /// </summary>
        public void UpdateUSB(string usbDriver, string rootFolderName)
        {
            rootFolderPath = Path.Combine(usbDriver, rootFolderName);
        }

        public bool CreateConfigRootFolder()
        {
            try
            {
                Directory.CreateDirectory(rootFolderPath);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Create USB backup folder {0} failed: {1}", rootFolderPath, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns the folder's config, or null when it has none or it cannot be read.
        /// </summary>
        public USBJsonConfig LoadUSBJsonConfig()
        {
            try
            {
                usbJsonConfig = File.Exists(ConfigFilePath) ? File.ReadAllText(ConfigFilePath).FromJson<USBJsonConfig>() : null;
            }
            catch (Exception ex)
            {
                Logger.Error("Load USB json config {0} failed: {1}", ConfigFilePath, ex.Message);
                usbJsonConfig = null;
            }
            return usbJsonConfig;
        }

        /// <summary>
        /// A new task: a new task name (the session id) and the start time; saved by SaveUSBJsonConfig.
        /// </summary>
        public USBJsonConfig CreateJsonConfig()
        {
            usbJsonConfig = new USBJsonConfig();
            var info = usbJsonConfig.BackupInfomation;
            info.TaskName = Guid.NewGuid().ToString();
            info.StartBackup = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            return usbJsonConfig;
        }

        public bool SaveUSBJsonConfig()
        {
            try
            {
                File.WriteAllText(ConfigFilePath, usbJsonConfig.ToJson());
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Save USB json config {0} failed: {1}", ConfigFilePath, ex.Message);
                return false;
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DataMigration.NamedPipeProtocol;
using DataMigration.OSSettings;
using DMigration.NamedPipeProtocol;

namespace DataMigration.Model
{
    /// <summary>
    /// The service's state of the current migration: this PC's role, the client's choices and the
    /// folders where settings are captured (old PC) and applied (new PC).
    /// </summary>
    public class PublicData
    {
        private static readonly PublicData instance = new PublicData();

        /// <summary>
        /// Each system setting and the settings module that migrates it.
        /// </summary>
        private static readonly Dictionary<SettingsType, MigrationType> SettingModules = new Dictionary<SettingsType, MigrationType>
        {
            { SettingsType.Wallpaper, MigrationType.DesktopBackground },
            { SettingsType.Accessibility, MigrationType.Accessibility },
            { SettingsType.TimeZone, MigrationType.TimeZone },
            { SettingsType.MappedDrivers, MigrationType.MappedDrives },
            { SettingsType.Mouse, MigrationType.Mouse },
            { SettingsType.PowerPlan, MigrationType.PowerPlan },
            { SettingsType.ScreenSaver, MigrationType.ScreenSaver },
            { SettingsType.Keyboard, MigrationType.Keyboard },
            { SettingsType.InternetSettings, MigrationType.FavoriteInternetSettings },
        };

        public static PublicData Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// The system settings the user chose to migrate.
        /// </summary>
        public static SettingsType Settings { get; set; }

        /// <summary>
        /// Whether system settings were chosen in a fast migration.
        /// </summary>
        public static bool CheckedSetting { get; set; }

        public MIGRATE_MODE PCType_Current { get; set; }

        public MIGRATE_PEER_TYPE PeerType_Current { get; set; }

        public string AppVersion { get; set; }

        /// <summary>
        /// %ProgramData%\Evritra\MigrationAssistant: the service's own data.
        /// </summary>
        public string PCMProgramDataPath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evritra", "MigrationAssistant"); }
        }

        /// <summary>
        /// Where the old PC captures what it sends; ends with a separator.
        /// </summary>
        public string CaptureFilePath
        {
            get { return Path.Combine(PCMProgramDataPath, "Migration", "OldPC") + Path.DirectorySeparatorChar; }
        }

        public string CaptureSettingsPath
        {
            get { return Path.Combine(CaptureFilePath, "Settings"); }
        }

        /// <summary>
        /// Where the new PC receives what it applies: the transfer engine's save folder, where the
        /// settings package arrives; ends with a separator.
        /// </summary>
        public string ApplyFilePath
        {
            get { return MigrationTool.Transfer.Core.ConfigurationManager.CurrentConfiguration.SavePath; }
        }

        public string ApplySettingsPath
        {
            get { return Path.Combine(ApplyFilePath, "Settings"); }
        }

        /// <summary>
        /// Each chosen system setting on its own.
        /// </summary>
        public IEnumerable<SettingsType> SystemSettingsType
        {
            get { return SettingModules.Keys.Where(setting => (Settings & setting) == setting).ToList(); }
        }

        /// <summary>
        /// The settings modules of the chosen system settings.
        /// </summary>
        public List<MigrationType> SystemSettings
        {
            get { return SystemSettingsType.Select(setting => SettingModules[setting]).ToList(); }
        }

        public bool CryptoKeyUpdated { get; set; }

        public BackupSessionInfo LastBackupSession { get; set; }

        public bool isSearchInLoginEvent { get; set; }

        public bool RetrySession { get; set; }

        public bool CanCancelUpdateItemState { get; set; }

        public bool IsCustomizeMigration { get; set; }

        public bool FilesChosenInCustomMigration { get; set; }

        public bool RecentFilesChosenInFastMigration { get; set; }

        public bool SystemFolderFilesChosenInFastMigration { get; set; }

        /// <summary>
        /// A USB transfer is encrypted when the client gave a key (Data_USBEncryptKeyAndSalt).
        /// </summary>
        public bool IsEncryptedUSBMigration
        {
            get { return USBEncryptKey != null; }
        }

        public System.Security.SecureString USBEncryptKey { get; set; }

        public string Salt { get; set; }
    }
}

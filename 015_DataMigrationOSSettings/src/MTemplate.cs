namespace DataMigration.OSSettings
{
    /// <summary>
    /// Status of one module (or, with module id "0", of the whole run). The modules were written
    /// against different versions of this enum, so each value carries every spelling they use.
    /// </summary>
    public enum MigrationStatus
    {
        STATUS_RUNNING = 0,
        STATUS_COMPLETE = 1,
        STATUS_ERROR = 2,
        STATUS_ALLCOMPLETE = 3,

        MIG_RUNNING = STATUS_RUNNING,
        Processing = STATUS_RUNNING,
        MigrationStatus_InProgress = STATUS_RUNNING,
        MIGRATION_STATUS_RUNNING = STATUS_RUNNING,
        MIGRATION_STRATED = STATUS_RUNNING,
        Blue = STATUS_RUNNING,
        MigrationStatus_Info = STATUS_RUNNING,
        STATUS_PROGRESSUPDATED = STATUS_RUNNING,

        Completed = STATUS_COMPLETE,
        MigrationStatus_Completed = STATUS_COMPLETE,
        MIGRATION_STATUS_SUSPENDED = STATUS_COMPLETE,

        Failed = STATUS_ERROR,
        MigrationStatus_Failed = STATUS_ERROR,
        MIGRATION_STATUS_ERROR = STATUS_ERROR,
        Error = STATUS_ERROR,

        Applied = STATUS_ALLCOMPLETE,
    }

    /// <summary>
    /// The kind of setting a module migrates; each value carries every spelling the modules use.
    /// </summary>
    public enum MigrationType
    {
        DesktopBackground,
        MappedDrives,
        Mouse,
        PowerPlan,
        Accessibility,
        Keyboard,
        ScreenSaver,
        FavoriteInternetSettings,
        TimeZone,
        ComputerDescription,
        Printer,
        Bookmark,

        MOD_MAPPEDDRIVER = MappedDrives,
        MigrationType_Accessibility = Accessibility,
        European_Asian_Special_Setting_Keyboard = Keyboard,
        MigrationType_MScreenSaver = ScreenSaver,
        INTERNETSETTING = FavoriteInternetSettings,
        TIMEZONE = TimeZone,
        COMPUTERDESCRIPTIONSETTING = ComputerDescription,
        MigrationType_Printer = Printer,
        MigrationType_Setting_Bookmark = Bookmark,
    }

    public enum GroupSettings
    {
        E_COMMON = 0,
    }

    public delegate void _IMigrationManagerAdapterEvents_OnStatusEventHandler(string moduleID, MigrationStatus status, int errorCode, string message, int userData);

    public delegate void _IMigrationManagerAdapterEvents_OnProgressEventHandler(string moduleID, int progress);

    /// <summary>
    /// Encrypts the file at filePath in place.
    /// </summary>
    public delegate void _IMigrationManagerAdapterEvents_AESCBCEncryptEventHandler(string filePath);

    /// <summary>
    /// Decrypts the file at filePath in place.
    /// </summary>
    public delegate void _IMigrationManagerAdapterEvents_AESCBCDecryptEventHandler(string filePath);

    /// <summary>
    /// The contract of a settings module. ModulesFactory creates every subclass it finds in
    /// Modules/M*.dll; MigrationManager hands its events to each one, then calls Capture on the
    /// old PC (one XML file per module under savePath, encrypted through OnAESCBCEncrypt) and Apply
    /// on the new PC with that file.
    /// </summary>
    public abstract class MTemplate
    {
        public abstract event _IMigrationManagerAdapterEvents_OnStatusEventHandler OnStatus;

        public abstract event _IMigrationManagerAdapterEvents_OnProgressEventHandler OnProgress;

        public abstract event _IMigrationManagerAdapterEvents_AESCBCEncryptEventHandler OnAESCBCEncrypt;

        public abstract event _IMigrationManagerAdapterEvents_AESCBCDecryptEventHandler OnAESCBCDecrypt;

        public abstract string GetModuleID();

        public virtual int GetGroup()
        {
            return (int)GroupSettings.E_COMMON;
        }

        public abstract MigrationType GetSettingType();

        public abstract void Capture(string savePath);

        public abstract void Apply(string savePath, string configFilePath);

        public virtual void Abort()
        {
        }
    }

    /// <summary>
    /// Names shared by the modules' XML files. MigrationManager finds a module's file by the root
    /// element "migration" and its "id" attribute.
    /// </summary>
    public static class SettingsCommonDef
    {
        public const string NODE_MIGRATION = "migration";
        public const string ATTR_MODULE_ID = "id";
        public const string ATTR_NAME = "name";
        public const string ATTR_VALUE_MODULE_NAME_SCREENSAVER = "ScreenSaver";
        public const string ATTR_VALUE_MODULE_NAME_MAPPEDDRIVERS = "MappedDrivers";
        public const string ATTR_VALUE_MODULE_NAME_KEYBOARD = "Keyboard";
        public const string ATTR_VALUE_MODULE_NAME_PRINTER = "Printer";
    }
}

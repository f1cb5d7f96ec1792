/*
 * Holds the migration tool's settings and fixed folder paths as static state. CurrentConfiguration
 * builds one Configuration on first read, and Load only fills in the default SavePath without
 * reading Setting.xml. Save takes the same lock and writes that instance to
 * ConfigurationFileFullName with DataContractSerializer. Configuration is the data contract being
 * written, and its LogLevel setter keeps the serialized LogLevelString in step.
 */
namespace MigrationTool.Transfer.Core
{
    using DataMigration.Utilities;
    using MigrationTool.Transfer.Native;
    using NLog;
    using System;
    using System.IO;
    using System.Runtime.Serialization;

    public static class ConfigurationManager
    {
        /// <summary>
        /// Static initializers run in textual order, so DataLocation must stay above
        /// ConfigurationFileFullName and LogLocation. These fields are not readonly, and
        /// reassigning DataLocation later does not change the two paths already built from it.
        /// </summary>
        public static string DataLocation = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"MigrationTool\MigrationTool");

        public static string ConfigurationFileFullName = Path.Combine(DataLocation, "Setting.xml");
        public static string LogLocation = Path.Combine(DataLocation, "Log");

        public static string TempLocation = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Temp\MigrationTool\MigrationTool\");

        /// <summary>
        /// Resolved once, at type initialization, through a native known-folder lookup rather than
        /// through Environment.
        /// </summary>
        public static string CurrentUserDownloadLocation = NativeMethods.GetKnownFolderPath(NativeMethods.KnownFolder.Downloads);
        private static readonly object Lock = new object();
        public const string ConfigurationFileName = "Setting.xml";
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private static Configuration configuration;

        public static Configuration CurrentConfiguration
        {
            get
            {
                // Lazily created on first read under the lock, so all readers share one instance.
                lock (Lock)
                {
                    return configuration ?? (configuration = Load());
                }
            }
        }

        /// <summary>
        /// Builds a fresh instance and sets defaults only, so every member other than SavePath
        /// starts at its type default (null, 0 or false), and LogLevel reads null until its setter
        /// runs.
        /// </summary>
        private static Configuration Load()
        {
            Configuration config = new Configuration();
            LoadDefault(config);
            return config;
        }

        private static void LoadDefault(Configuration config)
        {
            // Where ALLUSERSPROFILE is unset, the folder it names on Windows (ProgramData).
            config.SavePath = Path.Combine(Environment.GetEnvironmentVariable("ALLUSERSPROFILE") ?? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Fabrikam\MigrationAssistant\Migration\NewPC\MigrationDocs\");
        }

        public static void Save()
        {
            // This lock is shared with CurrentConfiguration, so a save cannot overlap another save
            // or the first lazy load.
            lock (Lock)
            {
                DataContractSerializer serializer = new DataContractSerializer(typeof(Configuration));
                try
                {
                    // FileMode.Create truncates an existing Setting.xml. A missing DataLocation
                    // folder, a locked file or any other failure is logged by message only, and
                    // Save returns normally.
                    using (FileStream st = new FileStream(ConfigurationFileFullName, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        serializer.WriteObject(st, configuration);
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.LogError(LogHelper.Logger, "Save Setting Information: Caught unexpected exception: {0}", ex.Message);
                }
            }
        }
    }

    /// <summary>
    /// The empty Namespace writes the elements with no XML namespace. Only DataMember properties
    /// are serialized, under their Name when one is given, so Password is stored as Contrasenya.
    /// </summary>
    [DataContract(Namespace = "")]
    public class Configuration
    {
        #region user setting

        /// <summary>
        /// username
        /// </summary>
        [DataMember]
        public string UserName { get; set; }

        /// <summary>
        /// last save path
        /// </summary>
        [DataMember]
        public string SavePath { get; set; }

        [DataMember]
        public string UserID { get; set; }

        [DataMember]
        public string Channel { get; set; }

        [DataMember]
        public string InstalledVersion { get; set; }

        [DataMember]
        public string UpgradeChannel { get; set; }

        [DataMember]
        public long FeedbackSubmiteCount { get; set; }

        [DataMember]
        public bool IsFirstRunAfterInstalled { get; set; }

        [DataMember]
        public bool UserExImprovementDebug { get; set; }

        [DataMember]
        public bool IsSecured { get; set; }

        [DataMember]
        public CoreSecurityTransferMode SecurityTransferMode { get; set; }

        #endregion user setting

        #region UI setting

        [DataMember]
        public bool? IsPromptFirst { get; set; }

        #endregion UI setting

        #region collect limit data information

        [DataMember]
        public bool IsCollectMetrics { get; set; }

        #endregion collect limit data information

        #region random password

        [DataMember]
        public int Seed1 { get; set; }

        [DataMember]
        public int Seed2 { get; set; }

        [DataMember(Name = "Contrasenya")]
        public string Password { get; set; }

        [DataMember]
        public bool ShowContrasenya { get; set; }

        [DataMember]
        public bool FixedContrasenya { get; set; }

        #endregion random password

        /// <summary>
        /// Not a data member, so only LogLevelString is serialized. This class never parses
        /// LogLevelString back, so after deserialization LogLevel reads null until it is assigned.
        /// </summary>
        private NLog.LogLevel logLevel;
        [DataMember(Name = "LogLevel")]
        public string LogLevelString { get; set; }
        public NLog.LogLevel LogLevel
        {
            get { return logLevel; }
            set {
                // A null assignment becomes Error, so LogLevel = null leaves LogLevel as Error and
                // LogLevelString as "Error".
                logLevel = value ?? NLog.LogLevel.Error;
                LogLevelString = logLevel.Name;
            }
        }
    }
}

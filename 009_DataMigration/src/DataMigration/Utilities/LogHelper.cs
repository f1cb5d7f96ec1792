/*
 * Shares one named NLog logger across the program and can send all NLog output to a single file.
 * Each wrapper forwards a format string and its arguments to the matching NLog level method,
 * either on the shared logger or on one passed in.
 */
using System;
using System.IO;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace DataMigration.Utilities
{
    /// <summary>
    /// One NLog logger shared by the whole program. InitiateLogger points it at a log file named
    /// after the program under the service's log folder; before that call messages go wherever
    /// NLog is configured (nowhere by default).
    /// </summary>
    public static class LogHelper
    {
        /// <summary>
        /// Created when the class is first used; its name is what the ${logger} part of the file
        /// layout prints.
        /// </summary>
        public static Logger Logger = LogManager.GetLogger("DataMigration");

        /// <summary>
        /// Replaces LogManager.Configuration outright, so any earlier rules and targets are dropped
        /// and the new file receives every logger's output. The logger argument is used only for
        /// the start message.
        /// </summary>
        public static void InitiateLogger(Logger logger, string name)
        {
            // Under the machine-wide application-data folder, so all users and the service share
            // it.
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evritra", "MigrationAssistant", "Logs", "Service");
            var config = new LoggingConfiguration();
            // Named after the name argument: "Service" gives Service.log in that folder.
            var file = new FileTarget(name)
            {
                FileName = Path.Combine(folder, name + ".log"),
                Layout = "${longdate}|${level:uppercase=true}|${threadid}|${logger}|${message}${onexception:|${exception:format=tostring}}"
            };
            // One rule covering every level from Trace to Fatal, for loggers of any name.
            config.AddRule(LogLevel.Trace, LogLevel.Fatal, file);
            LogManager.Configuration = config;
            // Written after the new configuration is set, so it is the file's first entry.
            logger.Info("Logger {0} started", name);
        }

        public static void LogError(string format, params object[] args) { Logger.Error(format, args); }
        public static void LogError(Logger logger, string format, params object[] args) { logger.Error(format, args); }
        /// <summary>
        /// The exception goes to NLog separately, and the layout's onexception part appends it in
        /// full.
        /// </summary>
        public static void LogError(Exception e, string format, params object[] args) { Logger.Error(e, format, args); }
        public static void LogError(Logger logger, Exception e, string format, params object[] args) { logger.Error(e, format, args); }

        public static void LogWarn(string format, params object[] args) { Logger.Warn(format, args); }
        public static void LogWarn(Logger logger, string format, params object[] args) { logger.Warn(format, args); }

        public static void LogInfo(string format, params object[] args) { Logger.Info(format, args); }
        public static void LogInfo(Logger logger, string format, params object[] args) { logger.Info(format, args); }

        public static void LogDebug(string format, params object[] args) { Logger.Debug(format, args); }
        public static void LogDebug(Logger logger, string format, params object[] args) { logger.Debug(format, args); }
        public static void LogDebug(Exception e, string format, params object[] args) { Logger.Debug(e, format, args); }

        public static void LogTrace(string format, params object[] args) { Logger.Trace(format, args); }
        public static void LogTrace(Logger logger, string format, params object[] args) { logger.Trace(format, args); }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace DataMigration.Utilities
{
    /// <summary>
    /// Records usage events in the service's quality statistics
    /// (%ProgramData%\Evritra\MigrationAssistant\QualityStats\events.log), one line an event, in
    /// the form the client sends them: "Event|Key:Value|Key:Value".
    /// </summary>
    public class MetricCollection
    {
        public enum EventNames
        {
            NewPCClick,
            DataTransferCount,
            MigrateHaultAndFailedReason,
        }

        public enum KeyName
        {
            AccountInfo,
            ActionIndex,
            ClickType,
            Device_Status,
            EventArgument,
            EventValue,
            Fail_Code,
            INComings,
            IsSuccess,
            ResultKey,
            SuccessCount,
            Version,
        }

        private static readonly MetricCollection instance = new MetricCollection();
        private readonly object writeLock = new object();

        public static MetricCollection Instance
        {
            get { return instance; }
        }

        public string EventFile
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evritra", "MigrationAssistant", "QualityStats", "events.log"); }
        }

        /// <summary>
        /// Appends the event with its values. flush writes the line through to the disk at once.
        /// </summary>
        public void EventReport(string eventName, Dictionary<string, string> values, bool flush)
        {
            string line = string.Join("|", new[] { eventName }.Concat(values.Select(pair => pair.Key + ":" + pair.Value)));
            try
            {
                lock (writeLock)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(EventFile));
                    using (var stream = new FileStream(EventFile, FileMode.Append, FileAccess.Write, FileShare.Read))
                    using (var writer = new StreamWriter(stream, Encoding.UTF8))
                    {
                        writer.WriteLine(line);
                        if (flush)
                        {
                            writer.Flush();
                            stream.Flush(true);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError("cannot record event {0}: {1}", eventName, ex.Message);
            }
        }

        /// <summary>
        /// The version of the .NET runtime this service runs on.
        /// </summary>
        public string GetDotNetVersion()
        {
            return Environment.Version.ToString();
        }

        /// <summary>
        /// Decodes Base64 text into UTF-8 text; false, with value null, when it is not Base64.
        /// </summary>
        public bool TryConvertBase64StringToString(string base64, out string value)
        {
            try
            {
                value = Encoding.UTF8.GetString(Convert.FromBase64String(base64));
                return true;
            }
            catch (FormatException)
            {
                value = null;
                return false;
            }
        }
    }
}

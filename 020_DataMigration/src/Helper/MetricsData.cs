using System.Text;
using DataMigration.Utilities;
using DataMigration.NamedPipeProtocol;
using DMigration.NamedPipeProtocol;

namespace DataMigration.Model
{
    /// <summary>
    /// Usage events of the client. An event goes to the service as one string
    /// "EventName|EventValue:v|EventArgument:a|ResultKey:r" (the form the service's
    /// Data_CollectMetricEvents splits and reports); empty parts are left out.
    /// </summary>
    public class MetricsData
    {
        /// <summary>How the new PC migrates, reported once the user has chosen.</summary>
        public enum MigrationMethod
        {
            Fast,
            Custom,
            Cloud
        }

        private static readonly MetricsData instance = new MetricsData();

        public static MetricsData Instance
        {
            get { return instance; }
        }

        private MetricsData()
        {
        }

        public string GetEventContent(string eventName, string eventValue = null, string eventArgument = null, string resultKey = null)
        {
            StringBuilder content = new StringBuilder(Clean(eventName));
            Append(content, "EventValue", eventValue);
            Append(content, "EventArgument", eventArgument);
            Append(content, "ResultKey", resultKey);
            // The service reports only strings with a '|'.
            if (content.ToString().IndexOf('|') < 0)
            {
                content.Append("|EventValue:");
            }
            return content.ToString();
        }

        public void Send(string eventName, string eventValue = null, string eventArgument = null, string resultKey = null)
        {
            string content = GetEventContent(eventName, eventValue, eventArgument, resultKey);
            LogHelper.LogTrace("metrics: {0}", content);
            PublicData.Instance.namedPipeClient?.SendMessage((int)TransDataType.Metrics, content);
        }

        /// <summary>The new PC's choice between fast, customized and cloud migration.</summary>
        public void SendMetrics(MigrationMethod method)
        {
            Send("Features.MigrationMethod", method.ToString(), GetSB());
        }

        /// <summary>Fast or Custom, from the current session.</summary>
        public string GetMigrateType()
        {
            ClientSession session = PublicData.Instance.CurrentSession;
            return (session != null && session.IsCustomizeMigration ? MigrationMethod.Custom : MigrationMethod.Fast).ToString();
        }

        /// <summary>
        /// The categories the session migrates (recent files, system folders, settings) as
        /// "R1,F0,S1", 1 for chosen.
        /// </summary>
        public string GetSB()
        {
            ClientSession session = PublicData.Instance.CurrentSession;
            if (session == null)
            {
                return string.Empty;
            }
            return string.Format("R{0},F{1},S{2}", session.RecentFilesChosen ? 1 : 0, session.SystemFolderFiles ? 1 : 0, session.SystemSettings ? 1 : 0);
        }

        private static void Append(StringBuilder content, string key, string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                content.Append('|').Append(key).Append(':').Append(Clean(value));
            }
        }

        /// <summary>'|' and ':' separate the parts, so they cannot be inside one.</summary>
        private static string Clean(string value)
        {
            return (value ?? string.Empty).Replace('|', '/').Replace(':', '.');
        }
    }
}

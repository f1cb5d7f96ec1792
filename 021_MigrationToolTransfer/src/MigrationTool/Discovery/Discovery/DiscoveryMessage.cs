/*
 * Wraps a payload string in a discovery envelope that carries a fresh message ID, the protocol
 * version, an app ID and an operation. It converts the envelope to and from JSON using short
 * snake-case keys.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using DataMigration.Utilities;

namespace MigrationTool.Discovery.Discovery
{
    internal class DiscoveryMessage
    {
        /// <summary>
        /// The ID is a new GUID written as 32 hex digits without hyphens, and Version copies
        /// ProtocolVersion at construction time.
        /// </summary>
        internal DiscoveryMessage(string appId, string data, DiscoveryOperation operation) 
        {
            MessageID = Guid.NewGuid().ToString("N");
            Version = ProtocolVersion;
            AppID = appId;
            Operation = operation;
            Data = data;
        }

        /// <summary>
        /// Lets deserialization fill Version from the incoming version key through its private
        /// setter, without generating a new ID.
        /// </summary>
        [JsonConstructor]
        protected DiscoveryMessage() { }

        [JsonProperty(PropertyName = "msg_id")]
        public string MessageID { get; set; }
        [JsonProperty(PropertyName = "version")]
        public string Version { get; private set; }
        [JsonProperty(PropertyName = "appid")]
        public string AppID { get; set; }
        [JsonProperty(PropertyName = "operation"), JsonConverter(typeof(StringEnumConverter))]
        public DiscoveryOperation Operation { get; set; }
        [JsonProperty(PropertyName = "data")]
        public string Data { get; set; }

        internal string ToJson()
        {
            return JsonConvert.SerializeObject(this, new JsonSerializerSettings() 
            { 
                NullValueHandling = NullValueHandling.Ignore 
            });
        }

        /// <summary>
        /// Returns null instead of throwing when parsing fails, and logs the failure.
        /// </summary>
        internal static DiscoveryMessage FromJson(string s)
        {
            DiscoveryMessage msg = null;
            try
            {
                msg = JsonConvert.DeserializeObject<DiscoveryMessage>(s);
            }
            catch (Exception e)
            {
                Logger.Trace(s, "DiscoveryMessage.FromJson: Caught unexpected exception.");
                LogHelper.LogError(LogHelper.Logger, "DiscoveryMessage.FromJson: Caught unexpected exception:{0}", e.Message);
            }
            return msg;
        }

        /// <summary>
        /// Public and writable, so changing it alters the version stamped on every message built
        /// afterwards.
        /// </summary>
        public static string ProtocolVersion = "1.0.1.0";
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
    }
}

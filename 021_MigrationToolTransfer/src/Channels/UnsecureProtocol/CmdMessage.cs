/*
 * Defines the "cmd_message" wire message and its payload. The payload, an integer command and a
 * string param, travels as JSON text in the inherited Content field. The sending constructor
 * addresses the message from the local device and serializes the payload. CreateFormMessageBase
 * parses a received message's Source twice, first into the envelope and then its Content into
 * MessageContent, and returns null on any failure.
 */
using MigrationTool.Transfer.Core;
using NLog;
using Newtonsoft.Json;
using DataMigration.Utilities;
namespace MigrationTool.Transfer.Channels.UnsecureProtocol
{
    /// <summary>
    /// OptIn serializes only members marked JsonProperty; MessageContent has none and is filled
    /// only by CreateFormMessageBase.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    class CmdMessage : Message
    {
        private static readonly Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        internal const string DefaultMessageType = "cmd_message";
        internal const string DefaultPacketType = "message";

        /// <summary>
        /// Json.NET uses this private constructor, so the null-content check in the other
        /// constructor does not run during parsing.
        /// </summary>
        [JsonConstructor]
        private CmdMessage() { }

        internal CmdMessage(CoreDevice targetdevice, CmdMessageContent messageContents)
            : base(CoreLocalDevice.Instance, targetdevice)
        {
            if (null == messageContents)
            {
                throw new System.ArgumentNullException("messageContents");
            }

            this.MessageType = DefaultMessageType;
            this.PacketType = DefaultPacketType;

            this.Content = Newtonsoft.Json.JsonConvert.SerializeObject(messageContents);
        }

        internal static CmdMessage CreateFormMessageBase(Message message)
        {
            if (null == message)
            {
                throw new System.ArgumentNullException(DefaultPacketType);
            }

            CmdMessage createdMessage;

            try
            {
                // Trailing newlines are trimmed from Content before the second parse. Invalid JSON
                // or a null Content throws, and the exception is logged and turned into a null
                // result that handlers ignore.
                createdMessage = Newtonsoft.Json.JsonConvert.DeserializeObject<CmdMessage>(message.Source);
                createdMessage.MessageContent = Newtonsoft.Json.JsonConvert.DeserializeObject<CmdMessageContent>(createdMessage.Content.TrimEnd('\n'));
            }
            catch (System.Exception ex)
            { 
                LogHelper.LogError(LogHelper.Logger,"CreateFormMessageBase: Caught unexpected exception: {0}", ex.Message);
                return null;
            }

            return createdMessage;
        }

        internal CmdMessageContent MessageContent
        {
            get;
            set;
        }
    }

    [JsonObject(MemberSerialization.OptIn)]
    class CmdMessageContent
    {
        /// <summary>
        /// Get or Set "command"
        /// </summary>
        [JsonProperty(PropertyName = "command")]
        public int Command { get; set; }

        /// <summary>
        /// Get or Set "param"
        /// </summary>
        [JsonProperty(PropertyName = "param")]
        internal string Param { get; set; }
    }
}

/*
 * Defines the "control_message" wire message and its payloads. The payload travels as a JSON
 * string in "param", next to a "command" enum value. The sending constructor keeps the content
 * object and serializes it into Param. CreateFormMessageBase deserializes the envelope, then Param
 * into ControlMessageContent, and sets FeatureType from the payload's "type". For "photo" it
 * re-parses Param as ControlPhotoMessageContent. Any exception during parsing is logged and yields
 * null.
 */
using MigrationTool.Transfer.Core;
using Newtonsoft.Json;
using NLog;
using DataMigration.Utilities;

namespace MigrationTool.Transfer.Channels.UnsecureProtocol
{
    [JsonObject(MemberSerialization.OptIn)]
    class ControlMessage : Message
    {
        private static readonly Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        internal const string DefaultMessageType = "control_message";
        internal const string DefaultPacketType = "message";

        [JsonConstructor]
        private ControlMessage() { }

        /// <summary>
        /// Param is computed once here, so changing MessageContent afterwards does not change what
        /// is serialized.
        /// </summary>
        internal ControlMessage(CoreDevice targetdevice, ControlMessageContent content, Command command)
            : base(CoreLocalDevice.Instance, targetdevice)
        {
            if (null == content)
            {
                throw new System.ArgumentNullException("content");
            }
            this.MessageType = DefaultMessageType;
            this.PacketType = DefaultPacketType;
            this.MessageContent = content;
            this.Command = command;
            this.Param = JsonConvert.SerializeObject(content);
        }

        [JsonProperty(PropertyName = "command")]
        internal Command Command{ get; set; }

        [JsonProperty(PropertyName = "param")]
        internal string Param { get; set; }

        internal ControlMessageContent MessageContent { get; set; }

        /// <summary>
        /// Set only while parsing a "ppt" or "photo" payload. Any other type, including the "file"
        /// used by the permit flow, leaves the enum's default value.
        /// </summary>
        internal CoreFileType FeatureType { get; private set; }

        internal static ControlMessage CreateFormMessageBase(Message message)
        {
            if (null == message)
            {
                throw new System.ArgumentNullException(DefaultPacketType);
            }

            try
            {
                var controlMessage = JsonConvert.DeserializeObject<ControlMessage>(message.Source);
                // A missing or "null" param leads to an exception here or when Type is read below;
                // it is caught and null is returned.
                controlMessage.MessageContent = JsonConvert.DeserializeObject<ControlMessageContent>(controlMessage.Param);

                var type = controlMessage.MessageContent.Type;
                switch (type)
                {
                    case "ppt":
                        controlMessage.FeatureType = CoreFileType.PPT;
                        break;
                    case "photo":
                        // Param is parsed again as the subclass so the photo fields are kept.
                        // MessageContent stays typed as the base class, so callers must cast to
                        // read them.
                        controlMessage.MessageContent = JsonConvert.DeserializeObject<ControlPhotoMessageContent>(controlMessage.Param);
                        controlMessage.FeatureType = CoreFileType.Photo;
                        break;
                    // Unknown types are only logged; the parsed message is still returned.
                    default:
                        Logger.Warn("CreateFormMessageBase: Unhandled type: {0}", type);
                        break;
                }
                return controlMessage;
            }
            catch (System.Exception ex)
            {
                LogHelper.LogError(LogHelper.Logger , "CreateFormMessageBase: Caught unexpected exception:{0}", ex.Message);
                return null;
            }
        }
    }

    [JsonObject(MemberSerialization.OptIn)]
    class ControlMessageContent
    {
        internal const string FileType = "file";
        /// <summary>
        /// PermitContent (Permit 1, Result 1) and RejectContent (Permit 0, Result 2) are shared,
        /// mutable static instances. Changing one changes it for every later use.
        /// </summary>
        internal static ControlMessageContent PermitContent = new ControlMessageContent
        {
            Permit = 1,
            Result = 1,
            Type = FileType
        };

        internal static ControlMessageContent RejectContent = new ControlMessageContent
        {
            Permit = 0,
            Result = 2,
            Type = FileType
        };

        /// <summary>
        /// Nullable, so a missing "permit" key parses as null; ControlMessageHandler uses HasValue
        /// to tell that apart from 0.
        /// </summary>
        [JsonProperty(PropertyName = "permit")]
        public int? Permit { get; set; }

        [JsonProperty(PropertyName = "type")]
        public string Type { get; set; }

        [JsonProperty(PropertyName = "result")]
        public int? Result { get; set; }

        [JsonProperty(PropertyName = "content_id")]
        public string ContentID { get; set; }

        [JsonProperty(PropertyName = "file_path")]
        public string FilePath { get; set; }
    }
    /// <summary>
    /// Adds the photo fields read when "type" is "photo": list ID, size, index range, play index,
    /// count, items, position and content.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    class ControlPhotoMessageContent : ControlMessageContent
    {
        [JsonProperty(PropertyName = "list_id")]
        public string ListID { get; set; }

        [JsonProperty(PropertyName = "height")]
        public int Height { get; set; }

        [JsonProperty(PropertyName = "width")]
        public int Width { get; set; }

        [JsonProperty(PropertyName = "start_index")]
        public int StartIndex { get; set; }

        [JsonProperty(PropertyName = "end_index")]
        public int EndIndex { get; set; }

        [JsonProperty(PropertyName = "play_index")]
        public int PlayIndex { get; set; }

        [JsonProperty(PropertyName = "count")]
        public int Count { get; set; }

        [JsonProperty(PropertyName = "items")]
        public System.Collections.Generic.List<PhotoItem> Items { get; set; }

        [JsonProperty(PropertyName = "position")]
        public int Position { get; set; }

        [JsonProperty(PropertyName = "content")]
        public SaveContent Content { get; set; }
    }
}

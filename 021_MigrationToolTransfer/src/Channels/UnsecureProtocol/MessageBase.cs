/*
 * Defines the JSON envelope of command-channel messages and the 6-byte binary header that frames
 * packets. A locally built message gets a fresh request id and source and target device fields,
 * and ToJson turns it into UTF-8 bytes. An incoming text goes through Message.FromJson first,
 * which keeps the raw text in Source. A subclass's CreateFromMessageBase or CreateFormMessageBase
 * then reads that same text again as its own type through Read, and session and skip messages also
 * parse the JSON string nested in Content. PacketHeader writes and parses the type-and-length
 * prefix, and PacketBase holds a header plus a helper for joining byte arrays.
 */
namespace MigrationTool.Transfer.Channels.UnsecureProtocol
{
    using System;
    using System.Text;
    using DataMigration.Utilities;
    using MigrationTool.Transfer.Core;
    using MigrationTool.Transfer.Servlets;
    using Newtonsoft.Json;

    /// <summary>
    /// The device fields of the envelope.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal class MessageDevice
    {
        [JsonProperty(PropertyName = "device_id")]
        internal string ID { get; set; }

        [JsonProperty(PropertyName = "device_sn")]
        internal string DeviceSN { get; set; }

        [JsonProperty(PropertyName = "device_name")]
        internal string Name { get; set; }

        /// <summary>
        /// Copies only the three identity fields; a null device gives a null MessageDevice.
        /// </summary>
        internal static MessageDevice From(CoreDevice device)
        {
            return device == null ? null : new MessageDevice { ID = device.ID, DeviceSN = device.DeviceSN, Name = device.Name };
        }
    }

    /// <summary>
    /// The JSON envelope of every command-channel message:
    /// {"request_id", "source_device", "target_device", "message_type", "packet_type", "subject",
    /// "content"}. Subclasses add their own keys; a received message keeps its whole text in
    /// Source so that the subclass can read it again.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class Message
    {
        /// <summary>
        /// Json.NET uses this constructor when reading, then fills the properties from the text, so
        /// a received message keeps the sender's request id instead of getting a new one.
        /// </summary>
        [JsonConstructor]
        protected Message()
        {
        }

        internal Message(CoreDevice source, CoreDevice target)
        {
            // Format "N" gives 32 hex digits with no hyphens; each message built here gets its own
            // id.
            MessageID = Guid.NewGuid().ToString("N");
            SourceDevice = MessageDevice.From(source);
            TargetDevice = MessageDevice.From(target);
        }

        [JsonProperty(PropertyName = "request_id")]
        internal string MessageID { get; set; }

        [JsonProperty(PropertyName = "source_device")]
        internal MessageDevice SourceDevice { get; set; }

        [JsonProperty(PropertyName = "target_device")]
        internal MessageDevice TargetDevice { get; set; }

        [JsonProperty(PropertyName = "message_type")]
        internal string MessageType { get; set; }

        [JsonProperty(PropertyName = "packet_type")]
        internal string PacketType { get; set; }

        [JsonProperty(PropertyName = "subject")]
        internal string Subject { get; set; }

        [JsonProperty(PropertyName = "content")]
        internal string Content { get; set; }

        /// <summary>
        /// The JSON text this message was read from; null for a message built here.
        /// </summary>
        internal string Source { get; set; }

        /// <summary>
        /// The sender's CoreLocalDevice ID.
        /// </summary>
        internal string SourceDeviceID
        {
            get { return SourceDevice == null ? null : SourceDevice.ID; }
        }

        internal byte[] ToJson()
        {
            // With MemberSerialization.OptIn, only members marked JsonProperty are written, so
            // Source and any MessageContent stay off the wire. Subclass keys are included because
            // the object is serialized as its runtime type.
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(this));
        }

        internal static Message FromJson(string json)
        {
            // Reading as the base type keeps only the envelope keys and ignores any subclass keys;
            // Source lets Read<T> parse the same text again later to pick those up.
            var message = JsonConvert.DeserializeObject<Message>(json);
            message.Source = json;
            return message;
        }

        /// <summary>
        /// A received message read again as the message type T; null when it cannot be read.
        /// </summary>
        internal static T Read<T>(Message message) where T : Message
        {
            // A null message is a caller error and throws, unlike a parse failure below, which is
            // logged and gives null.
            if (message == null)
            {
                throw new ArgumentNullException("message");
            }
            try
            {
                // Parses the original text a second time so that T's own JsonProperty keys are
                // filled; T's private constructor is used because it is marked JsonConstructor.
                var read = JsonConvert.DeserializeObject<T>(message.Source);
                // Carries the raw text over so that the result can itself be passed to Read again.
                read.Source = message.Source;
                return read;
            }
            catch (Exception ex)
            {
                // Every subclass reader goes through here, so this one log line covers presence,
                // session, reject and skip messages alike.
                LogHelper.LogError(LogHelper.Logger, "CreateFromMessageBase: Caught unexpected exception: {0}", ex.Message);
                return null;
            }
        }
    }

    /// <summary>
    /// The ushort base makes the type fit the 2 bytes that PacketHeader gives it.
    /// </summary>
    public enum PacketType : ushort
    {
        HeartBeatPacket = 1,
        GeneralPacket = 2,

        /// <summary>
        /// An alias with the same value 2, so General and GeneralPacket compare equal and write the
        /// same bytes.
        /// </summary>
        General = GeneralPacket,
    }

    /// <summary>
    /// The 6 bytes before every packet body: the packet type (2 bytes) and the body length
    /// (4 bytes), little-endian.
    /// </summary>
    internal class PacketHeader
    {
        /// <summary>
        /// 2 bytes of packet type plus 4 bytes of body length.
        /// </summary>
        internal const int Size = 6;

        internal PacketHeader(PacketType type)
        {
            Type = type;
        }

        internal PacketType Type { get; private set; }

        internal int BodyLength { get; set; }

        internal static PacketHeader Parse(byte[] bytes)
        {
            // Reads bytes 0–1 as the type and bytes 2–5 as the length, so bytes 02 00 0A 00 00 00
            // give GeneralPacket with BodyLength 10 on a little-endian machine. An unknown type
            // number is cast without a check, and an array shorter than 6 bytes makes BitConverter
            // throw.
            return new PacketHeader((PacketType)BitConverter.ToUInt16(bytes, 0)) { BodyLength = BitConverter.ToInt32(bytes, 2) };
        }

        internal byte[] ToBytes()
        {
            byte[] bytes = new byte[Size];
            // Mirrors Parse, with the type at offset 0 and the length at offset 2; set BodyLength
            // before calling, since it is written as it stands.
            BitConverter.GetBytes((ushort)Type).CopyTo(bytes, 0);
            BitConverter.GetBytes(BodyLength).CopyTo(bytes, 2);
            return bytes;
        }
    }

    internal abstract class PacketBase
    {
        protected PacketBase(PacketType type)
        {
            Header = new PacketHeader(type);
        }

        protected PacketBase(PacketHeader header)
        {
            Header = header;
        }

        internal PacketHeader Header { get; private set; }

        internal abstract byte[] ToBytes();

        protected static void AppendBytes(byte[] source, byte[] target, ref int offset)
        {
            // Copies the whole source into target at offset and moves offset past it, so
            // successive calls lay the parts end to end; target must have room, or BlockCopy
            // throws.
            Buffer.BlockCopy(source, 0, target, offset, source.Length);
            offset += source.Length;
        }
    }

    /// <summary>
    /// A device says it is online (asks for or accepts a connection) or offline (leaves), with
    /// its name, kind, system and download port.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal class PresenceMessage : Message
    {
        internal const string DefaultMessageType = "user_presence";
        internal const string DefaultPacketType = "presence";

        [JsonConstructor]
        private PresenceMessage()
        {
        }

        /// <summary>
        /// Presence built this way always carries status SEND.
        /// </summary>
        internal PresenceMessage(CoreDevice targetdevice, bool isOnline, bool isRecovery)
            : this(targetdevice, isOnline, PresenceStatus.SEND, isRecovery)
        {
        }

        internal PresenceMessage(CoreDevice targetdevice, bool isOnline, PresenceStatus status, bool isRecovery)
            : base(CoreLocalDevice.Instance, targetdevice)
        {
            // The self-description all comes from the local device, which is also the envelope's
            // source.
            var local = CoreLocalDevice.Instance;
            MessageType = DefaultMessageType;
            PacketType = DefaultPacketType;
            IsOnline = isOnline;
            Status = status;
            IsRecovery = isRecovery;
            DeviceName = local.Name;
            DeviceModel = local.Model;
            OSType = local.OSType;
            OSVersion = local.OSVersion;
            DeviceSN = local.DeviceSN;
            // Tells the peer which port the local HTTP server listens on, sent as text.
            Port = HttpServerStarter.DefaultPort.ToString();
            DeviceType = local.DeviceType.ToString();
            // This side always describes itself with the category "pc", whatever its DeviceType
            // is.
            DeviceCategory = "pc";
        }

        [JsonProperty(PropertyName = "online")]
        internal bool IsOnline { get; set; }

        [JsonProperty(PropertyName = "recovery")]
        internal bool IsRecovery { get; set; }

        /// <summary>
        /// Without a string converter, Json.NET writes this enum as its number, so SEND is 0 and
        /// RECEIVE is 1.
        /// </summary>
        [JsonProperty(PropertyName = "status")]
        internal PresenceStatus Status { get; set; }

        [JsonProperty(PropertyName = "device_name")]
        internal string DeviceName { get; set; }

        [JsonProperty(PropertyName = "device_model")]
        internal string DeviceModel { get; set; }

        [JsonProperty(PropertyName = "os_type")]
        internal string OSType { get; set; }

        [JsonProperty(PropertyName = "os_version")]
        internal string OSVersion { get; set; }

        [JsonProperty(PropertyName = "device_sn")]
        internal string DeviceSN { get; set; }

        [JsonProperty(PropertyName = "port")]
        internal string Port { get; set; }

        [JsonProperty(PropertyName = "device_type")]
        internal string DeviceType { get; set; }

        [JsonProperty(PropertyName = "device_category")]
        internal string DeviceCategory { get; set; }

        internal static PresenceMessage CreateFromMessageBase(Message message)
        {
            // Gives null when the text cannot be read as a presence message.
            return Read<PresenceMessage>(message);
        }
    }

    [JsonObject(MemberSerialization.OptIn)]
    internal class SessionMessageContent
    {
        [JsonProperty(PropertyName = "sid")]
        internal string SessionID { get; set; }

        [JsonProperty(PropertyName = "count")]
        internal int Count { get; set; }

        [JsonProperty(PropertyName = "size")]
        internal long Size { get; set; }
    }

    /// <summary>
    /// Opens a session: its id, how many top items it has and their size.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal class SessionMessage : Message
    {
        internal const string DefaultMessageType = "contents_session";

        [JsonConstructor]
        private SessionMessage()
        {
        }

        internal SessionMessage(CoreDevice targetdevice, SessionMessageContent content)
            : base(CoreLocalDevice.Instance, targetdevice)
        {
            MessageType = DefaultMessageType;
            PacketType = "message";
            MessageContent = content;
            // The content object travels as a JSON string inside the envelope's "content" key.
            // MessageContent has no JsonProperty, so it is not written a second time.
            Content = JsonConvert.SerializeObject(content);
        }

        /// <summary>
        /// Filled by the constructor when sending, and by CreateFromMessageBase when receiving.
        /// </summary>
        internal SessionMessageContent MessageContent { get; private set; }

        internal static SessionMessage CreateFromMessageBase(Message message)
        {
            var read = Read<SessionMessage>(message);
            if (read != null)
            {
                // A second parse unpacks the string that Content holds into the typed content
                // object.
                read.MessageContent = JsonConvert.DeserializeObject<SessionMessageContent>(read.Content);
            }
            return read;
        }
    }

    /// <summary>
    /// Turns the target device away.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal class RejectMessage : Message
    {
        internal const string DefaultMessageType = "user_kicked";

        [JsonConstructor]
        private RejectMessage()
        {
        }

        internal RejectMessage(CoreDevice targetdevice)
            : base(CoreLocalDevice.Instance, targetdevice)
        {
            MessageType = DefaultMessageType;
            PacketType = "message";
            // targetdevice must not be null here, since its ID is read directly, whereas the base
            // constructor accepts a null device.
            RejectedDeviceID = targetdevice.ID;
        }

        [JsonProperty(PropertyName = "rejected_device_id")]
        internal string RejectedDeviceID { get; set; }

        /// <summary>
        /// Only the envelope and the rejected_device_id key are read; no content is parsed.
        /// </summary>
        internal static RejectMessage CreateFormMessageBase(Message message)
        {
            return Read<RejectMessage>(message);
        }
    }

    [JsonObject(MemberSerialization.OptIn)]
    internal class SkipMessageContent
    {
        [JsonProperty(PropertyName = "record_id")]
        internal string ID { get; set; }
    }

    /// <summary>
    /// The receiver already has an item, so the sender counts it as transferred.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal class SkipMessage : Message
    {
        internal const string DefaultMessageType = "content_item_exist";

        [JsonConstructor]
        private SkipMessage()
        {
        }

        /// <summary>
        /// No constructor builds this message locally, so this property is set only when a received
        /// message is read.
        /// </summary>
        internal SkipMessageContent MessageContent { get; private set; }

        internal static SkipMessage CreateFormMessageBase(Message message)
        {
            var read = Read<SkipMessage>(message);
            if (read != null)
            {
                // The record_id of the item that already exists on the receiver comes from the
                // JSON string in Content.
                read.MessageContent = JsonConvert.DeserializeObject<SkipMessageContent>(read.Content);
            }
            return read;
        }
    }

    /// <summary>
    /// One file of a remote-view listing; same keys as RemoteViewMessageFolder.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal class RemoteViewMessageFile : RemoteViewMessageFolder
    {
    }
}

/*
 * Defines the JSON shapes exchanged with a peer device on this channel and the packets that carry
 * them as bytes. Each Message subclass stamps a fixed message type in its public constructor, and
 * for some also a packet type and subject. Most also serialize their payload into the inherited
 * Content string. The matching static factory parses the received JSON in message.Source back into
 * the subclass, then parses Content into the typed payload; on any exception it logs and returns
 * null. ItemContent forms a recursive file tree that can be deep-copied or turned into
 * ItemContentForBackup nodes carrying per-item transfer state. GeneralPacket writes a header
 * followed by a UTF-8 JSON body, and HeartBeatPacket is header bytes alone.
 */
namespace MigrationTool.Transfer.Channels.UnsecureProtocol
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using DataMigration.Utilities;
    using DMigration;
    using NamedPipeProtocol = DMigration.NamedPipeProtocol;
    using MigrationTool.Transfer.Core;

    using Newtonsoft.Json;
    using NLog;

    /// <summary>
    /// Opt-in JSON record for one saved item: only members carrying JsonProperty are read or
    /// written, under the keys given.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal class SaveContent
    {
        [JsonProperty(PropertyName = "type")]
        public string Type { get; set; }

        [JsonProperty(PropertyName = "id")]
        public string ID { get; set; }

        [JsonProperty(PropertyName = "ver")]
        public string Version { get; set; }

        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        [JsonProperty(PropertyName = "has_thumbnail")]
        public bool HasThumbnail { get; set; }

        [JsonProperty(PropertyName = "photoid")]
        public int PhotoID { get; set; }

        [JsonProperty(PropertyName = "showname")]
        public string DisplayName { get; set; }

        [JsonProperty(PropertyName = "filepath")]
        public string FilePath { get; set; }

        [JsonProperty(PropertyName = "rawfilename")]
        public string RawFileName { get; set; }

        [JsonProperty(PropertyName = "filesize")]
        public long Size { get; set; }

        /// <summary>
        /// Goes through CoreDateTimeConverter, unlike FilesMessageContent, which carries the same
        /// "datemodified" key as raw milliseconds.
        /// </summary>
        [JsonProperty(PropertyName = "datemodified")]
        [JsonConverter(typeof(Helper.CoreDateTimeConverter))]
        public DateTime LastModified { get; set; }

        [JsonProperty(PropertyName = "albumid")]
        public long AlbumID { get; set; }

        [JsonProperty(PropertyName = "orientation")]
        public int Orientation { get; set; }
    }

    /// <summary>
    /// Record sharing most keys with SaveContent, but it holds photoid as a long rather than an int
    /// and adds albumname.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal class PhotoItem
    {
        [JsonProperty(PropertyName = "type")]
        public string FileType { get; set; }

        [JsonProperty(PropertyName = "id")]
        public string FileID { get; set; }

        [JsonProperty(PropertyName = "photoid")]
        public long PhotoID { get; set; }

        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        [JsonProperty(PropertyName = "showname")]
        public string DisplayName { get; set; }

        [JsonProperty(PropertyName = "rawfilename")]
        public string RawName { get; set; }

        [JsonProperty(PropertyName = "filepath")]
        public string Path { get; set; }
        [JsonProperty(PropertyName = "orientation")]
        public int Orientation { get; set; }

        [JsonProperty(PropertyName = "ver")]
        public string Version { get; set; }

        [JsonProperty(PropertyName = "datemodified")]
        [JsonConverter(typeof(Helper.CoreDateTimeConverter))]
        public DateTime LastWriteTime { get; set; }

        [JsonProperty(PropertyName = "has_thumbnail")]
        public bool HasThumbnail { get; set; }

        [JsonProperty(PropertyName = "filesize")]
        public long Size { get; set; }

        [JsonProperty(PropertyName = "albumid")]
        public long AlbumID { get; set; }

        [JsonProperty(PropertyName = "albumname")]
        public string AlbumName { get; set; }
    }

    /// <summary>
    /// Unlike the other messages here, the payload is not packed into Content: the contents list is
    /// itself a JSON property of the message, so one parse of the source yields it.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal class FolderMessage : Message
    {
        /// <summary>
        /// Command type to peer device
        /// </summary>
        internal const string DefaultMessageType = "contents_notify";

        /// <summary>
        /// Used by the deserializer, so the null check and the base constructor call with the local
        /// and target devices do not run for parsed messages.
        /// </summary>
        [JsonConstructor]
        private FolderMessage()
        {
        }

        /// <summary>
        /// A null list throws, but an empty one is accepted, unlike FilesMessage.
        /// </summary>
        internal FolderMessage(CoreDevice targetdevice, IEnumerable<FolderMessageContent> messageContents)
            : base(CoreLocalDevice.Instance, targetdevice)
        {
            if (messageContents == null)
            {
                throw new ArgumentNullException("messageContents");
            }

            this.MessageType = DefaultMessageType;
            this.MessageContents = messageContents;
        }

        /// <summary>
        /// Internal, yet still read and written by opt-in serialization because it carries
        /// JsonProperty.
        /// </summary>
        [JsonProperty(PropertyName = "contents")]
        internal IEnumerable<FolderMessageContent> MessageContents { get; set; }

        /// <summary>
        /// Rebuilds the message from the JSON text in message.Source in a single step, since the
        /// contents are part of that JSON. A null message throws.
        /// </summary>
        internal static FolderMessage CreateFromMessageBase(Message message)
        {
            if (null == message)
            {
                throw new ArgumentNullException("message");
            }

            // Malformed JSON is logged and gives null, so callers must check the result before
            // use.
            try
            {
                return JsonConvert.DeserializeObject<FolderMessage>(message.Source);
            }
            catch (Exception ex)
            {
                LogHelper.LogError(LogHelper.Logger, "CreateFormMessageBase: Caught unexpected exception：{0}", ex.Message);
                return null;
            }
        }

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    }

    /// <summary>
    /// One record of a folder notification. The send time travels as an integer "timestamp" in
    /// milliseconds, and SendDate converts to and from it through the Helper extension, so setting
    /// SendDate is how the wire value gets filled.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class FolderMessageContent
    {
        /// <summary>
        /// Convert from SendDateMilliseconds to SendDate
        /// and backward.
        /// </summary>
        [JsonProperty(PropertyName = "timestamp")]
        protected long SendDateMilliseconds { get; set; }

        internal DateTime SendDate
        {
            get
            {
                return Helper.DateTimeExtension.MillisecondsToDateTime(this.SendDateMilliseconds);
            }

            set
            {
                this.SendDateMilliseconds = Helper.DateTimeExtension.DateTimeToMilliseconds(value);
            }
        }

        [JsonProperty(PropertyName = "record_id")]
        internal string ID { get; set; }

        [JsonProperty(PropertyName = "record_type")]
        internal NamedPipeProtocol.CoreItemType ItemType { get; set; }

        [JsonProperty(PropertyName = "autoopen")]
        internal bool IsAutoOpen { get; set; }

        [JsonProperty(PropertyName = "sid")]
        internal string SessionID { get; set; }

        /// <summary>
        /// Carries the folder metadata and its file tree, while item_list holds ItemContent nodes
        /// that may each carry their own children.
        /// </summary>
        [JsonProperty(PropertyName = "collection")]
        internal FolderCollection Collection { get; set; }

        [JsonProperty(PropertyName = "item_list")]
        internal List<ItemContent> Itemlist { get; set; }

        [JsonProperty(PropertyName = "fragment_count")]
        internal uint FragmentCount { get; set; }

        [JsonProperty(PropertyName = "fragment_end")]
        internal bool FragmentEnd { get; set; }
        [JsonProperty(PropertyName = "receive_count")]
        internal uint ReceiveCount { get; set; }
        [JsonProperty(PropertyName = "category")]
        internal NamedPipeProtocol.CoreCategoryType Category { get; set; }
    }

    /// <summary>
    /// Describes one folder: its path and destination path, item count, size and version, with the
    /// root of its ItemContent tree under "tree".
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal class FolderCollection
    {
        [JsonProperty(PropertyName = "id")]
        internal string FileID { get; set; }

        [JsonProperty(PropertyName = "has_thumbnail")]
        internal bool HasThumb { get; set; }

        [JsonProperty(PropertyName = "name")]
        internal string Name { get; set; }

        [JsonProperty(PropertyName = "path")]
        internal string Path { get; set; }

        [JsonProperty(PropertyName = "dest_path")]
        internal string DestPath { get; set; }

        [JsonProperty(PropertyName = "type")]
        internal string Type { get; set; }

        [JsonProperty(PropertyName = "item_count")]
        internal long Count { get; set; }

        [JsonProperty(PropertyName = "size")]
        internal long Size { get; set; }

        [JsonProperty(PropertyName = "version")]
        internal string Version { get; set; }

        [JsonProperty(PropertyName = "tree")]
        internal ItemContent Items { get; set; }
    }

    /// <summary>
    /// Node of a file tree. Children nests further nodes, so one root can describe a whole
    /// hierarchy.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class ItemContent
    {
        /// <summary>
        /// The node's path travels under the JSON key "id", not "path".
        /// </summary>
        [JsonProperty(PropertyName = "id")]
        public string Path { get; set; }

        [JsonProperty(PropertyName = "is_collection")]
        internal bool IsCollection { get; set; }

        [JsonProperty(PropertyName = "name")]
        internal string Name { get; set; }

        /// <summary>
        /// Convert from ModifyMilliseconds to LastWriteTime
        /// and backward.
        /// </summary>
        [JsonProperty(PropertyName = "last_modified")]
        protected long? ModifyMilliseconds { get; set; }

        [JsonProperty(PropertyName = "children")]
        internal IEnumerable<ItemContent> Children { get; set; }

        [JsonProperty(PropertyName = "Length")]
        internal long Length { get; set; }

        /// <summary>
        /// Null whenever last_modified was absent, so callers must handle a missing time; setting
        /// null clears the wire value.
        /// </summary>
        internal DateTime? LastWriteTime
        {
            get
            {
                if (this.ModifyMilliseconds.HasValue)
                    return Helper.DateTimeExtension.MillisecondsToDateTime(this.ModifyMilliseconds.Value);
                else
                    return null;
            }

            set
            {
                if (value.HasValue)
                    this.ModifyMilliseconds = Helper.DateTimeExtension.DateTimeToMilliseconds(value.Value);
                else
                    this.ModifyMilliseconds = null;
            }
        }

        /// <summary>
        /// Deep copy: the scalars are copied and each child is cloned recursively, so changes to
        /// the copy's tree leave the source untouched. Clone is virtual, so a child that is an
        /// ItemContentForBackup comes back as one, with its extra state.
        /// </summary>
        internal virtual ItemContent Clone()
        {
            // The initializer runs in order, so the LastWriteTime assignment rewrites
            // ModifyMilliseconds through its setter from the converted time; a null time stays
            // null.
            ItemContent item = new ItemContent
            {
                Path = this.Path,
                Name = this.Name,
                ModifyMilliseconds = this.ModifyMilliseconds,
                Length = this.Length,
                IsCollection = this.IsCollection,
                LastWriteTime = this.LastWriteTime,
            };

            // A null Children stays null on the copy. Otherwise the copy gets a new List even if
            // the source held another IEnumerable, and an empty source gives an empty list.
            if (null != this.Children)
            {
                List<ItemContent> childrens = new List<ItemContent>();
                foreach (var child in this.Children)
                {
                    childrens.Add(child.Clone());
                }
                item.Children = childrens;
            }

            return item;
        }

        /// <summary>
        /// Converts this tree into backup nodes. Each node built here starts Idle, with
        /// TransferError Unknown, an empty destination and error text, and the given headerId.
        /// Example: a folder holding two files yields three backup nodes sharing one headerId.
        /// </summary>
        internal virtual ItemContentForBackup ToBackupContent(string headerId)
        {
            ItemContentForBackup item = new ItemContentForBackup
            {
                Path = this.Path,
                Name = this.Name,
                ModifyMilliseconds = this.ModifyMilliseconds,
                Length = this.Length,
                IsCollection = this.IsCollection,
                LastWriteTime = this.LastWriteTime,

                Status = CoreItemStatus.Idle,
                TransferError = NamedPipeProtocol.CoreTransferErrorType.Unknown,
                DestStorePath = "",
                TransferErrorStr = "",
                HeaderId = headerId,
            };

            if (null != this.Children)
            {
                List<ItemContent> childrens = new List<ItemContent>();
                foreach (var child in this.Children)
                {
                    // Virtual dispatch: a child that is already a backup node goes through its
                    // override, which copies it and keeps its own HeaderId and status instead of
                    // taking headerId.
                    childrens.Add(child.ToBackupContent(headerId));
                }
                item.Children = childrens;
            }

            return item;
        }
    }

    /// <summary>
    /// Adds per-item transfer tracking to a tree node. Under opt-in serialization only HeaderId
    /// joins the JSON. Status, TransferError, TransferErrorStr and DestStorePath live only in
    /// memory and are lost in a JSON round trip.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class ItemContentForBackup : ItemContent
    {
        public CoreItemStatus Status { get; set; }

        internal NamedPipeProtocol.CoreTransferErrorType TransferError { get; set; }

        internal string TransferErrorStr { get; set; }

        internal string DestStorePath { get; set; }

        [JsonProperty(PropertyName = "HeaderId")]
        internal string HeaderId { get; set; }

        /// <summary>
        /// Same deep copy as the base, also carrying the transfer state, so a cloned backup tree
        /// can be updated apart from its source.
        /// </summary>
        internal override ItemContent Clone()
        {
            ItemContentForBackup item = new ItemContentForBackup
            {
                Path = this.Path,
                Name = this.Name,
                ModifyMilliseconds = this.ModifyMilliseconds,
                Length = this.Length,
                IsCollection = this.IsCollection,
                LastWriteTime = this.LastWriteTime,
                Status = this.Status,
                TransferError = this.TransferError,
                DestStorePath = this.DestStorePath,
                TransferErrorStr = this.TransferErrorStr,
                HeaderId = this.HeaderId,
            };

            if (null != this.Children)
            {
                List<ItemContent> childrens = new List<ItemContent>();
                foreach (var child in this.Children)
                {
                    childrens.Add(child.Clone());
                }
                item.Children = childrens;
            }

            return item;
        }

        /// <summary>
        /// A node that is already a backup node is copied as is: headerId is ignored, and the node
        /// keeps its own status and header.
        /// </summary>
        internal override ItemContentForBackup ToBackupContent(string headerId)
        {
            return (ItemContentForBackup)this.Clone();
        }
    }

    /// <summary>
    /// The payload is kept both as MessageContent and as JSON in Content, and only the Content form
    /// is serialized with the message.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal class CancelMessage : Message
    {
        /// <summary>
        /// Command type to peer device
        /// </summary>
        internal const string DefaultMessageType = "cancel_shared_item";

        [JsonConstructor]
        private CancelMessage()
        {
        }

        /// <summary>
        /// A null payload throws before the type fields are set. Otherwise the constructor sets
        /// packet type "message" and subject "cancel_item" beside the message type, then serializes
        /// the payload.
        /// </summary>
        internal CancelMessage(
            CoreDevice targetdevice,
            CancelMessageContent messageContent)
            : base(CoreLocalDevice.Instance, targetdevice)
        {
            if (messageContent == null)
            {
                throw new System.ArgumentNullException("messageContent");
            }

            this.MessageType = DefaultMessageType;
            this.PacketType = DefaultPacketType;
            this.Subject = DefaultSubject;
            this.MessageContent = messageContent;
            this.Content = JsonConvert.SerializeObject(messageContent);
        }

        // Not projected by serialize.
        internal CancelMessageContent MessageContent { get; private set; }

        /// <summary>
        /// Two-step parse: the envelope is read from message.Source, then its Content string is
        /// parsed into MessageContent, which has no JSON mapping of its own. A null message throws.
        /// A failure in either step, including a null Content, is logged and gives null.
        /// </summary>
        internal static CancelMessage CreateFormMessageBase(Message message)
        {
            if (null == message)
            {
                throw new System.ArgumentNullException(DefaultPacketType);
            }

            try
            {
                CancelMessage cancelPacket = JsonConvert.DeserializeObject<CancelMessage>(message.Source);
                cancelPacket.MessageContent = JsonConvert.DeserializeObject<CancelMessageContent>(cancelPacket.Content);
                return cancelPacket;
            }
            catch (Exception ex)
            {
                LogHelper.LogError(LogHelper.Logger, "CreateFormMessageBase: Caught unexpected exception： {0}", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Command type to peer device
        /// </summary>
        internal const string DefaultPacketType = "message";
        /// <summary>
        /// Cancel Message use default subject
        /// </summary>
        internal const string DefaultSubject = "cancel_item";

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    }

    /// <summary>
    /// Cancel payload: the share type and the record id of the item concerned.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal class CancelMessageContent
    {
        [JsonProperty(PropertyName = "share_type")]
        internal CoreShareType ShareType { get; set; }

        [JsonProperty(PropertyName = "record_id")]
        internal string ID { get; set; }
    }

    /// <summary>
    /// Carries its payload as JSON in Content, as CancelMessage does, but its constructor sets no
    /// subject.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal class ErrorMessage : Message
    {
        /// <summary>
        /// Command type to peer device
        /// </summary>
        internal const string DefaultMessageType = "content_item_error";

        [JsonConstructor]
        private ErrorMessage()
        {
        }

        internal ErrorMessage(CoreDevice targetdevice, ErrorMessageContent messageContent)
            : base(CoreLocalDevice.Instance, targetdevice)
        {
            if (messageContent == null)
            {
                throw new System.ArgumentNullException("messageContent");
            }

            // A null payload has already thrown by this point, so every constructed ErrorMessage
            // has both MessageContent and Content filled.
            this.MessageType = DefaultMessageType;
            this.PacketType = DefaultPacketType;
            this.MessageContent = messageContent;
            this.Content = JsonConvert.SerializeObject(messageContent);
        }

        //Not projected by serialize.
        internal ErrorMessageContent MessageContent { get; private set; }

        /// <summary>
        /// Same two-step parse as CancelMessage: the envelope comes from Source, then
        /// ErrorMessageContent from Content, and any exception gives null after logging.
        /// </summary>
        internal static ErrorMessage CreateFormMessageBase(Message message)
        {
            if (null == message)
            {
                throw new System.ArgumentNullException(DefaultPacketType);
            }

            try
            {
                ErrorMessage errorPacket = JsonConvert.DeserializeObject<ErrorMessage>(message.Source);
                errorPacket.MessageContent = JsonConvert.DeserializeObject<ErrorMessageContent>(errorPacket.Content);
                return errorPacket;
            }
            catch (Exception ex)
            {
                LogHelper.LogError(LogHelper.Logger, "CreateFormMessageBase: Caught unexpected exception: {0}", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Command type to peer device
        /// </summary>
        internal const string DefaultPacketType = "message";

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    }

    [JsonObject(MemberSerialization.OptIn)]
    internal class ErrorMessageContent
    {
        [JsonProperty(PropertyName = "share_type")]
        internal CoreShareType ShareType { get; set; }

        [JsonProperty(PropertyName = "record_id")]
        internal string ID { get; set; }

        /// <summary>
        /// The code travels under "error_code" as an ErrorType value.
        /// </summary>
        [JsonProperty(PropertyName = "error_code")]
        internal ErrorType ErrorType { get; set; }
    }

    /// <summary>
    /// The file entries travel as one JSON array in Content, sent with subject "notify".
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal class FilesMessage : Message
    {
        /// <summary>
        /// Command type to peer device
        /// </summary>
        internal const string DefaultMessageType = "content_items";

        [JsonConstructor]
        private FilesMessage()
        {
        }

        /// <summary>
        /// A null sequence and an empty one both throw ArgumentNullException, so at least one entry
        /// is always sent. Only Content is written here; MessageContents is filled when a received
        /// message is parsed.
        /// </summary>
        internal FilesMessage(CoreDevice targetdevice, IEnumerable<FilesMessageContent> messageContents)
            : base(CoreLocalDevice.Instance, targetdevice)
        {
            if (messageContents == null || !messageContents.Any())
            {
                throw new System.ArgumentNullException("messageContents");
            }

            this.MessageType = DefaultMessageType;
            this.PacketType = DefaultPacketType;
            this.Subject = DefaultSubject;
            // Serializing enumerates the sequence now, so later changes to the caller's sequence
            // do not alter Content.
            this.Content = JsonConvert.SerializeObject(messageContents);
        }

        // MessageContents is not projected by Newtonsoft
        internal IEnumerable<FilesMessageContent> MessageContents { get; set; }

        /// <summary>
        /// Command type to peer device
        /// </summary>
        internal const string DefaultPacketType = "message";

        /// <summary>
        /// Files Message use default subject
        /// </summary>
        internal const string DefaultSubject = "notify";

        /// <summary>
        /// Parses the envelope from Source, then trims trailing newline characters from Content
        /// before reading it as an array of FilesMessageContent. A null message throws. A null
        /// Content or malformed JSON is logged and returns null.
        /// </summary>
        internal static FilesMessage CreateFromMessageBase(Message message)
        {
            if (null == message)
            {
                throw new ArgumentNullException(DefaultPacketType);
            }

            try
            {
                FilesMessage firstPacket = JsonConvert.DeserializeObject<FilesMessage>(message.Source);
                // Only '\n' is trimmed: a trailing "\r\n" keeps its '\r', which JSON parsing
                // treats as whitespace.
                firstPacket.MessageContents = JsonConvert.DeserializeObject<IEnumerable<FilesMessageContent>>(firstPacket.Content.TrimEnd('\n'));
                return firstPacket;
            }
            catch (Exception ex)
            {
                LogHelper.LogError(LogHelper.Logger, "CreateFormMessageBase: Caught unexpected exception:{0}", ex.Message);
                return null;
            }
        }

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    }

    /// <summary>
    /// One file entry. "datemodified" and "timestamp" are integer milliseconds behind
    /// LastWriteTimeUtc and SentTimeUtc, while "time" is a DateTime handled by
    /// CoreDateTimeConverter.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal class FilesMessageContent
    {
        /// <summary>
        /// Convert from ModifyMilliseconds to LastWriteTimeUtc
        /// and backward.
        /// </summary>
        [JsonProperty(PropertyName = "datemodified")]
        protected long ModifyMilliseconds { get; set; }

        /// <summary>
        /// Convert from SendDateMilliseconds to SentTimeUtc
        /// and backward.
        /// </summary>
        [JsonProperty(PropertyName = "timestamp")]
        protected long SendDateMilliseconds { get; set; }

        [JsonProperty(PropertyName = "id")]
        internal string FileID { get; set; }

        [JsonProperty(PropertyName = "ver")]
        internal string Version { get; set; }

        [JsonProperty(PropertyName = "type")]
        internal string FileType { get; set; }

        [JsonProperty(PropertyName = "name")]
        internal string Name { get; set; }

        [JsonProperty(PropertyName = "filepath")]
        internal string Path { get; set; }

        [JsonProperty(PropertyName = "filesize")]
        internal long Size { get; set; }

        [JsonProperty(PropertyName = "has_thumbnail")]
        internal bool HasThumb { get; set; }

        [JsonProperty(PropertyName = "sender")]
        internal string Sender { get; set; }

        [JsonProperty(PropertyName = "rawfilename")]
        internal string RawFileName { get; set; }

        [JsonProperty(PropertyName = "rawfile_ext")]
        internal string Extension { get; set; }

        [JsonProperty(PropertyName = "subtype")]
        internal string Subtype { get; set; }

        [JsonProperty(PropertyName = "filename")]
        internal string FileName { get; set; }

        [JsonProperty(PropertyName = "url")]
        internal string Url { get; set; }

        [JsonProperty(PropertyName = "has_item")]
        internal bool HasItem { get; set; }

        /// <summary>
        /// "record_id" is a separate key from "id", which maps to FileID.
        /// </summary>
        [JsonProperty(PropertyName = "record_id")]
        internal string ID { get; set; }

        [JsonProperty(PropertyName = "record_type")]
        internal NamedPipeProtocol.CoreItemType ItemType { get; set; }

        [JsonProperty(PropertyName = "autoopen")]
        internal bool IsAutoOpen { get; set; }

        [JsonProperty(PropertyName = "sid")]
        internal string SessionID { get; set; }

        [JsonProperty(PropertyName = "albumname")]
        internal string AlbumName { get; set; }

        [JsonProperty(PropertyName = "albumid")]
        internal long AlbumId { get; set; }

        /// <summary>
        /// Reads and writes the millisecond field through the Helper extension; setting this
        /// property is how "datemodified" is filled.
        /// </summary>
        internal DateTime LastWriteTimeUtc
        {
            get
            {
                return Helper.DateTimeExtension.MillisecondsToDateTime(this.ModifyMilliseconds);
            }

            set
            {
                this.ModifyMilliseconds = Helper.DateTimeExtension.DateTimeToMilliseconds(value);
            }
        }

        /// <summary>
        /// Unlike the two millisecond fields, this one is converted by CoreDateTimeConverter.
        /// </summary>
        [JsonProperty(PropertyName = "time")]
        [JsonConverter(typeof(Helper.CoreDateTimeConverter))]
        internal DateTime ReceiveDate { get; set; }

        /// <summary>
        /// Backs the "timestamp" key through the same conversion as LastWriteTimeUtc.
        /// </summary>
        internal DateTime SentTimeUtc
        {
            get
            {
                return Helper.DateTimeExtension.MillisecondsToDateTime(this.SendDateMilliseconds);
            }

            set
            {
                this.SendDateMilliseconds = Helper.DateTimeExtension.DateTimeToMilliseconds(value);
            }
        }
        [JsonProperty(PropertyName = "category")]
        internal NamedPipeProtocol.CoreCategoryType Category { get; set; }
    }

    /// <summary>
    /// Frame for a Message: header bytes followed by the message's JSON.
    /// </summary>
    internal class GeneralPacket : PacketBase
    {
        /// <summary>
        /// Outgoing packet of type GeneralPacket. Its header's body length is filled in later by
        /// ToBytes.
        /// </summary>
        internal GeneralPacket(Message message)
            : base(PacketType.GeneralPacket)
        {
            this.Body = message;
        }

        /// <summary>
        /// Incoming packet: the body bytes are decoded as UTF-8 and parsed with Message.FromJson.
        /// With null bytes, Body is left null.
        /// </summary>
        internal GeneralPacket(PacketHeader header, byte[] bytes)
            : base(header)
        {
            if (null == bytes)
            {
                return;
            }

            // Build a packet to be handled
            this.Body = Message.FromJson(Encoding.UTF8.GetString(bytes));
        }

        internal Message Body { get; private set; }

        /// <summary>
        /// Serializes Body with Message.ToJson, records its byte count in the header, then copies
        /// the header bytes and the body into one buffer.
        /// </summary>
        internal override byte[] ToBytes()
        {
            byte[] bodyBytes = this.Body.ToJson();
            // Set before Header.ToBytes is called below, so the header is serialized with this
            // body's length.
            this.Header.BodyLength = bodyBytes.Length;

            // The buffer reserves 6 bytes ahead of the body for the header. Example: a 120-byte
            // body gives a 126-byte packet, with the body starting at offset 6.
            byte[] packetBytes = new byte[6 + this.Header.BodyLength];
            int offset = 0;
            // Append Header first
            AppendBytes(this.Header.ToBytes(), packetBytes, ref offset);
            // Append body
            AppendBytes(bodyBytes, packetBytes, ref offset);

            return packetBytes;
        }

        /// <summary>
        /// Shows the received text in Source. When Source is null or empty, it shows the body
        /// re-serialized with ToJson.
        /// </summary>
        public override string ToString()
        {
            if (string.IsNullOrEmpty(Body.Source))
            {
                return Encoding.UTF8.GetString(Body.ToJson());
            }

            return Body.Source;
        }
    }

    /// <summary>
    /// Keep-alive packet with no body: its bytes are only the header.
    /// </summary>
    internal class HeartBeatPacket : PacketBase
    {
        internal HeartBeatPacket()
            : base(PacketType.HeartBeatPacket)
        {
        }

        internal HeartBeatPacket(PacketHeader header)
            : base(header)
        {
        }

        internal override byte[] ToBytes()
        {
            return this.Header.ToBytes();
        }

        public override string ToString()
        {
            return "Heartbeat packet";
        } 
    }
    /// <summary>
    /// One node of a remote view, holding its own metadata plus child containers and items. ToJson
    /// drops null members, so unset strings and lists are omitted rather than sent as null.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal class RemoveViewMessage
    {
        /// <summary>
        /// Child containers are RemoteViewMessageFolder entries, which use the same keys as this
        /// node's own fields.
        /// </summary>
        [JsonProperty(PropertyName = "containers")]
        internal IEnumerable<RemoteViewMessageFolder> MessageFolders { get; set; }

        [JsonProperty(PropertyName = "items")]
        internal IEnumerable<RemoteViewMessageFile> MessageFiles { get; set; }

        [JsonProperty(PropertyName = "filepath")]
        internal string FilePath { get; set; }

        [JsonProperty(PropertyName = "has_thumbnail")]
        internal bool HasThumbnail { get; set; }

        [JsonProperty(PropertyName = "id")]
        internal string ID { get; set; }

        [JsonProperty(PropertyName = "isloaded")]
        internal bool IsLoaded { get; set; }

        [JsonProperty(PropertyName = "isroot")]
        internal bool IsRoot { get; set; }

        [JsonProperty(PropertyName = "isvolume")]
        internal bool IsVolume { get; set; }

        [JsonProperty(PropertyName = "name")]
        internal string Name { get; set; }

        [JsonProperty(PropertyName = "type")]
        internal string Type { get; set; }

        [JsonProperty(PropertyName = "ver")]
        internal string Version { get; set; }

        internal string ToJson()
        {
            return JsonConvert.SerializeObject(this, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
        }
    }
    /// <summary>
    /// Child container entry with the same keys as RemoveViewMessage's own fields but no nested
    /// lists. Its nulls are also dropped when it is written through RemoveViewMessage.ToJson, since
    /// those settings apply to the whole object graph.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal class RemoteViewMessageFolder
    {
        [JsonProperty(PropertyName = "filepath")]
        internal string FilePath { get; set; }

        [JsonProperty(PropertyName = "has_thumbnail")]
        internal bool HasThumbnail { get; set; }

        [JsonProperty(PropertyName = "id")]
        internal string ID { get; set; }

        [JsonProperty(PropertyName = "isloaded")]
        internal bool IsLoaded { get; set; }

        [JsonProperty(PropertyName = "isroot")]
        internal bool IsRoot { get; set; }

        [JsonProperty(PropertyName = "isvolume")]
        internal bool IsVolume { get; set; }

        [JsonProperty(PropertyName = "name")]
        internal string Name { get; set; }

        [JsonProperty(PropertyName = "type")]
        internal string Type { get; set; }

        [JsonProperty(PropertyName = "ver")]
        internal string Version { get; set; }
    }
}

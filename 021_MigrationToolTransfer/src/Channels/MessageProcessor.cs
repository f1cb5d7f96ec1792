/*
 * Routes messages that arrive on command channels to a handler chosen by message type, keeping one
 * MessageProcessor per remote device in a static map. MessageProcessing is the event handler
 * attached to each channel. It passes a message to the processor stored under the message's source
 * device ID. For an unknown device it only accepts a presence message, which either marks every
 * known context disconnected or creates a new context and processor. Each handler parses the raw
 * message into a typed message and returns quietly when parsing yields null. It then updates the
 * shared CoreContext: its session helpers, item and context statuses, events and replies. File and
 * folder handlers fill CoreSessions until ItemsCount reaches Capacity, and folder contents are
 * first reassembled from fragments.
 */
using System;
using System.Collections.Generic;
using MigrationTool.Transfer.Core;
using MigrationTool.Transfer.Channels.UnsecureProtocol;
using MigrationTool.Transfer.Services;
using MigrationTool.Transfer.Download;
using NLog;
using DataMigration.Utilities;
using DataMigration.Utilities.Helper;
using DataMigration.NamedPipeProtocol;
using MigrationTool.Transfer.Servlets;
using GalaSoft.MvvmLight.Messaging;
using DMigration.NamedPipeProtocol;
using System.Linq;

namespace MigrationTool.Transfer.Channels
{
    /// <summary>
    /// Each instance serves one peer: it holds that peer's CoreContext and a table from
    /// message_type strings to handler methods, built once in the constructor.
    /// </summary>
    public class MessageProcessor
    {
        public MessageProcessor(CoreContext context)
        {
            Context = context;

            // Keys are matched exactly against the incoming message_type. Dictionary.Add throws on
            // a duplicate key, so each type has exactly one handler, and a type added twice would
            // fail the constructor.
            messageHandlers.Add("contents_session", SessionMessageHandler);
            messageHandlers.Add("content_items", FilesMessageHandler);
            messageHandlers.Add("contents_notify", FolderMessageHandler);
            messageHandlers.Add("user_presence", PresenceMessageHandler);
            messageHandlers.Add("content_item_error", ErrorMessageHandler);
            messageHandlers.Add("cancel_shared_item", CancelMessageHandler);
            messageHandlers.Add("user_kicked", RejectMessageHandler);
            messageHandlers.Add("content_item_exist", SkipMessageHandler);
            messageHandlers.Add(ControlMessage.DefaultMessageType, ControlMessageHandler);
            messageHandlers.Add(CmdMessage.DefaultMessageType, CmdMessageHandler);
        }

        /// <summary>
        /// The setter is private, but MessageProcessing still replaces Context.CommandChannel with
        /// the channel that delivered each message.
        /// </summary>
        internal CoreContext Context { get; private set; }

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Uses the default string comparer, so lookups are case-sensitive: "User_Presence" would
        /// find no handler.
        /// </summary>
        private readonly IDictionary<string, Action<Message>> messageHandlers = new Dictionary<string, Action<Message>>();

        /// <summary>
        /// Handlers run synchronously inside the channel's MessageReceived event. A type with no
        /// entry is only traced and dropped, never treated as an error.
        /// </summary>
        private void OnReceivedMessage(Message message)
        {
            // ContainsKey throws ArgumentNullException when MessageType is null, and that
            // exception propagates to the channel's event raiser.
            if (!messageHandlers.ContainsKey(message.MessageType))
            {
                Logger.Trace("OnReceivedMessage: No handler is available for type {0}", message.MessageType);
                return;
            }

            // Process the message using the appropriate Handler.
            messageHandlers[message.MessageType](message);
        }

        /// <summary>
        /// Registers the client with the MessageProcessor and subscribes to its command channel.
        /// </summary>
        /// <param name="context">The Gateway context.</param>
        public static void RegisterUnsecure(CoreContext context)
        {
            // The null check comes before any use of context.TargetDevice, so a missing context
            // fails with ArgumentNullException rather than NullReferenceException.
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }

            // If a processor already exists for this device ID, it is kept and the passed context
            // is not stored. The channel below is subscribed either way.
            if (!MessageProcessors.ContainsKey(context.TargetDevice.ID))
            {
                var processor = new MessageProcessor(context);
                MessageProcessors.Add(context.TargetDevice.ID, processor);
            }

            // Each call adds another subscription, and the event runs once per subscription, so
            // call this only once per channel. The static handler picks a processor from each
            // message's SourceDeviceID, not from this context.
            context.CommandChannel.MessageReceived += MessageProcessing;
        }

        /// <summary>
        /// Unregisters the client with the MessageProcessor.
        /// </summary>
        internal static void UnregisterUnsecure(CoreContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }

            // Only the map entry is removed and the channel's event subscription stays. Later
            // messages from this device therefore take the new-client path in MessageProcessing.
            var ID = context.TargetDevice.ID;
            if (MessageProcessors.ContainsKey(ID))
            {
                MessageProcessors.Remove(ID);
            }
        }

        /// <summary>
        /// Control Message:
        /// {"request_id" : "1.2", "source_device" : {"device_sn", "device_name"}, "target_device" : {"device_sn",
        /// "device_name"}, "message_type" : "control_message", "packet_type" : "message", "content" : {"command" : 2,
        /// "param" : "{"result" : 1/2, "type":"file"}"}}
        /// </summary>
        /// <param name="message"></param>
        private void ControlMessageHandler(Message message)
        {
            // A null result means parsing failed; CreateFormMessageBase has already logged the
            // exception.
            var controlMessage = ControlMessage.CreateFormMessageBase(message);
            if (controlMessage == null)
            {
                return;
            }

            var command = controlMessage.Command;
            var type = controlMessage.MessageContent.Type;

            Logger.Trace("ControlMessageHandler: Type: {0}, Command: {1}", type, command);

            // Command values below 50 are treated as responses and dropped here. The sample in the
            // summary, with command 2, stops at this check.
            if ((int)command < 50) // Values below 50 are responses.
            {
                Logger.Warn("ControlMessageHandler: No handler was available for this CONTROL command.");
                return;
            }

            // To deal with the response of permission requests.
            if (Command.REQUEST_PERMIT != controlMessage.Command || !controlMessage.MessageContent.Permit.HasValue)
            {
                return;
            }

            var permit = controlMessage.MessageContent.Permit.Value;
            switch (permit)
            {
                // Permit 1 starts the HTTP server when it is not running and replies with
                // RESPOND_PERMIT. It then tells messenger subscribers registered on
                // "RemoteViewRequestToken", passing this context.
                case 1: // Remote view request.
                    //启动加载minihttpserver
                    if (Context.HttpServer.Status != HttpServerStatus.Running)
                    {
                        Context.HttpServer.Start();
                    }
                    
                    // The reply has Result 0, unlike the static
                    // ControlMessageContent.PermitContent with Result 1, so a new content object
                    // is built here.
                    var responseContent = new ControlMessageContent()
                    {
                        Permit = 1,
                        Result = 0,
                        Type = ControlMessageContent.FileType
                    };
                    var response = new ControlMessage(Context.TargetDevice, responseContent, Command.RESPOND_PERMIT);
                    // A null callback means nothing runs when the send completes.
                    Context.CommandChannel.SendAsync(response, null);
                    Messenger.Default.Send<CoreContext>(Context, "RemoteViewRequestToken");
                    
                    break;
                // A cancelled remote view sends no reply and does not stop the HTTP server; it
                // only notifies the "RemoteViewPhoneCancelToken" subscribers.
                case 3: // Remote view cancelled.
                    Messenger.Default.Send<CoreContext>(Context, "RemoteViewPhoneCancelToken");
                    break;
                default:
                    Logger.Warn("ControlMessageHandler: Unhandled permit: {0}", permit);
                    break;
            }
        }

        /// <summary>
        /// Handles the peer reporting that an item already exists. The item is looked up only in
        /// outgoing sessions. It is marked Transferred with BytesTransferred set to Length, so
        /// progress reads 100%, and UpdateSessionStatus may then drop its session.
        /// </summary>
        private void SkipMessageHandler(Message message)
        {
            var skipMessage = SkipMessage.CreateFormMessageBase(message);
            if (skipMessage == null) return;
            var itemId = skipMessage.MessageContent.ID;
            Logger.Trace("SkipMessageHandler: Skipping item: {0}", itemId);
            var coreItemInfo = Context.OutGoingSessionHelper.GetTopItemByID(itemId);
            if (coreItemInfo != null)
            {
                coreItemInfo.Status = CoreItemStatus.Transferred;
                coreItemInfo.BytesTransferred = coreItemInfo.Length;
                UpdateSessionStatus(coreItemInfo);
            }
            else
            {
                Logger.Warn("SkipMessageHandler: Cannot find the item with such an ID.");
            }
        }

        /// <summary>
        /// Treats any session status ordered after Running in CoreItemStatus as finished. Removal
        /// is tried in the outgoing helper first; only when that Remove returns false is the
        /// incoming helper tried.
        /// </summary>
        private void UpdateSessionStatus(CoreItemInfo itemInfo)
        {
            if (itemInfo.Session.Status > CoreItemStatus.Running)
            {
                Logger.Trace("UpdateSessionStatus: Remove the session={0}", itemInfo.Session.ID);
                if (!Context.OutGoingSessionHelper.Remove(itemInfo.Session))
                {
                    Context.IncomingSessionsHelper.Remove(itemInfo.Session);
                }
            }
        }

        /// <summary>
        /// Acts only when the rejected ID equals the local device's ID; a rejection naming another
        /// device is ignored. The context status becomes Rejected, and the channel is not closed
        /// here.
        /// </summary>
        private void RejectMessageHandler(Message message)
        {
            var rejectMessage = RejectMessage.CreateFormMessageBase(message);
            if (rejectMessage == null) return;

            // Check whether my device was rejected by the server.
            var rejectedDevice = rejectMessage.RejectedDeviceID;
            if (rejectedDevice == CoreLocalDevice.Instance.ID)
            {
                Logger.Trace("SkipMessageHandler: Rejected by device: {0}", rejectedDevice);
                Context.Status = CoreContextStatus.Rejected;
            }
        }

        /// <summary>
        /// Finds the item in incoming or outgoing sessions and always marks it Canceled. Its
        /// session is removed only for a sent file whose session status is already past Running.
        /// </summary>
        private void CancelMessageHandler(Message message)
        {
            var cancelMessage = CancelMessage.CreateFormMessageBase(message);
            if (cancelMessage == null) return;

            var itemId = cancelMessage.MessageContent.ID;
            var itemInfo = GetItemByID(itemId);
            if (itemInfo == null) return;

            Logger.Trace("SkipMessageHandler: Canceling item: {0}", itemId);
            itemInfo.Status = CoreItemStatus.Canceled;
            if (itemInfo.ShareType == CoreShareType.Send &&
                itemInfo.Type == CoreItemType.File &&
                itemInfo.Session != null && itemInfo.Session.Status > CoreItemStatus.Running)
            {
                Context.OutGoingSessionHelper.Remove(itemInfo.Session);
            }
        }

        /// <summary>
        /// Gets the <see cref="CoreItemInfo"/> with specific item ID.
        /// </summary>
        /// <param name="id">The item ID.</param>
        /// <returns></returns>
        private CoreItemInfo GetItemByID(string id)
        {
            CoreItemInfo item = Context.IncomingSessionsHelper.GetTopItemByID(id);
            if (item != null)
            {
                return item;
            }
            item = Context.OutGoingSessionHelper.GetTopItemByID(id);
            return item;
        }

        /// <summary>
        /// Records the peer's error type on the item, marks it Error, and may remove its session
        /// when the session status is past Running.
        /// </summary>
        private void ErrorMessageHandler(Message message)
        {
            var errMessage = ErrorMessage.CreateFormMessageBase(message);
            if (errMessage == null)
                return;

            var errContent = errMessage.MessageContent;
            Logger.Trace("ErrorMessageHandler: ID: {0}, {1}, Error: {2}", errContent.ID, errContent.ShareType, errContent.ErrorType);
            var itemInfo = GetItemByID(errContent.ID);
            if (itemInfo == null) return;

            itemInfo.Status = CoreItemStatus.Error;
            itemInfo.Error = errContent.ErrorType;
            UpdateSessionStatus(itemInfo);
        }

        /// <summary>
        /// An online presence while no data transfer is running marks the connection completed. If
        /// the peer is recovering and this side initiated the connection, downloads resume using
        /// the context's EncryptKey.
        /// </summary>
        private void PresenceMessageHandler(Message message)
        {
            var presenceMessage = PresenceMessage.CreateFromMessageBase(message);
            if (presenceMessage == null) return;
            Logger.Trace("PresenceMessageHandler: IsOnline? {0}, ContextStatus:{1}, IsRecovery:{2}", presenceMessage.IsOnline, Context.Status, presenceMessage.IsRecovery);

            // Online.
            if (presenceMessage.IsOnline && (Context.Status != CoreContextStatus.DataTransfering))
            {
                Context.Status = CoreContextStatus.Connection_Completed;

                if (presenceMessage.IsRecovery && Context.IsConnectionInitiator)
                {
                    Context.DownloadManager.OnCommandChanelReconnected(Context.EncryptKey);
                }
            }
            // Offline, or online while data is being transferred.
            else
            {
                // The reply is an offline presence with an empty device. The channel is closed in
                // the send-completion callback, while the status is set right after SendAsync is
                // called, without waiting for that callback.
                var presenceMessageResponse = new PresenceMessage(CoreDevice.Empty, false, false);
                Context.CommandChannel.SendAsync(presenceMessageResponse, () =>
                {
                    Context.CommandChannel.Close();
                });

                Context.Status = CoreContextStatus.Disconnection_Integrated;
            }
        }

        /// <summary>
        /// Builds a recovery header from the context's migration choices and the folder contents
        /// cached in the session's assembler. Each folder becomes a stub with no item list, Count
        /// and Size 0, a fresh FileID and one of one fragment received. The header is saved as JSON
        /// under the target device SN and session ID.
        /// </summary>
        private void SaveSessionHeaderToStorage(CoreSession session)
        {
            var folderAssembleHelper = session.FolderAssembleHelper;
            List<FolderMessageContent> messageContentFolders = folderAssembleHelper.DetachCache();
            var header = new SessionHeaderInfo();//save item header
            header.IsCustomizeMigration = Context.IsCustomizeMigration;
            header.SystemFolderFilesChosenInFastMigration = Context.SystemFolderFilesChosenInFastMigration;
            header.RecentFilesChosenInFastMigration = Context.RecentFilesChosenInFastMigration;
            header.BackupMessageMap = new Dictionary<string, FolderMessageContent>();
            foreach (var item in messageContentFolders)
            {
                var context = new FolderMessageContent()
                {
                    ID = item.ID,
                    IsAutoOpen = false,
                    SessionID = item.SessionID,
                    ItemType = CoreItemType.File,
                    SendDate = item.SendDate,
                    Category = item.Category,
                    Collection = new FolderCollection
                    {
                        Count = 0,
                        FileID = Guid.NewGuid().ToString("N"),
                        HasThumb = false,
                        Name = item.Collection.Name,
                        Path = item.Collection.Path,
                        DestPath = item.Collection.DestPath,
                        Type = ControlMessageContent.FileType,
                        Version = "",
                        Size = 0
                    },
                    Itemlist = null,
                    FragmentCount = 1,
                    ReceiveCount = 1,
                    FragmentEnd = false
                };
                // The indexer is used instead of Add, so a repeated folder ID overwrites the
                // earlier stub instead of throwing.
                header.BackupMessageMap[item.ID] = context;
            }
            TransferSessionBackupService.Instance.SaveSessionHeaderAsync(Context.TargetDevice.DeviceSN, session.ID, JsonHelper.ToJson(header), RecoverCategory.transferStepBackup);
        }

        /// <summary>
        /// Adds one completed folder to its session as a received top item. When the session
        /// becomes full, a normal session saves its header and cleans temporary download files. A
        /// temporary session instead resets every top item to Pending without notifications. Both
        /// then fire the item-list event.
        /// </summary>
        private void OnGetWholeFolderMessageContent(CoreSession session, CoreItemInfo folderInfo, bool temporarySession = false)
        {
            folderInfo.ShareType = CoreShareType.Receive;
            session.AddTopItem(folderInfo);
            // The check is for equality, so the event fires once, at the moment the count reaches
            // capacity. With capacity 3 it fires on the third folder and not for any later
            // addition.
            if (session.Capacity == session.ItemsCount)
            {
                if (!temporarySession)
                {
                    SaveSessionHeaderToStorage(session);
                    DownloadManager.CleanTempFiles();
                }
                else
                {
                    foreach (var top in session.TopItems)
                    {
                        top.UpdateNodeStatusWithoutNotify(CoreItemStatus.Pending);
                    }
                }
                Context.FireItemListReceivedEvent(session.ID, session.TopItems);
            }
        }

        /// <summary>
        /// Passes all given items to the download manager as a single transfer session.
        /// </summary>
        private void DownloadAll(IEnumerable<CoreItemInfo> items)
        {
            Context.DownloadManager.CreateTransferSession(items);
        }

        /// <summary>
        /// Folder Message:
        /// {"Category":"file","Collection" : {"Count":2, "FileID":"abcd", "HasThumb":"N","Name":"file_test_folder",
        /// "Path":"/Sdcard/shared/file_test_folder", "Type":"file", "Version":"1.2"}, "ID":"abcde",
        /// "ItemType":2,"SessionID":"a1b1c1d","fragment_count":5,"fragment_number":"1,1", "Itemlist" : [{"FileID":"1a1b2c2d",
        /// "ModificationDate":"2013-12-27 00:00:00", "Name":"data.bin", "Path":"/Sdcard/shared/file_test_folder/data.bin",
        /// "Size":"786432", "TagList":{"binary":[{"Key":"data_length","Type":1,"Value":""},{"Key":"category","Type":0,"Value":"test_data"}],
        /// "image":[],"simple":[]},"ID":"1234"}, {"FileID":"1a1b2c2d", "ModificationDate":"2013-12-22 00:00:00",
        /// "Name":"test_folder", "Path":"/Sdcard/shared/test_folder",
        /// "TagList":{"binary":[],"image":[],"simple":[{"Key":"desc","Type":0,"Value":"file_test_folder"}]},"ID":"5678"}]},
        /// </summary>
        /// <param name="message"></param>
        private void FolderMessageHandler(Message message)
        {
            var folderMessage = FolderMessage.CreateFromMessageBase(message);
            if (folderMessage == null) return;

            // Stays null when every content carries its own SessionID. Unlike FilesMessageHandler,
            // it is never set from a content's existing ID.
            string sessionId = null;

            foreach (var folderMessageContent in folderMessage.MessageContents)
            {
                //创建会话
                if (string.IsNullOrEmpty(folderMessageContent.SessionID) && null == sessionId)
                {
                    sessionId = Guid.NewGuid().ToString("N");
                    var session = new CoreSession(Context, sessionId, folderMessage.MessageContents.Count());

                    folderMessageContent.SessionID = sessionId;
                    Context.IncomingSessionsHelper.Add(session);
                }

                if (string.IsNullOrEmpty(folderMessageContent.SessionID))
                {
                    folderMessageContent.SessionID = sessionId;
                }

                //获取会话
                var receivedSession = Context.IncomingSessionsHelper.GetSession(folderMessageContent.SessionID);
                if (receivedSession != null)
                {
                    // An empty fragment cache means no folder is mid-assembly, so stored session
                    // backups are cleared before this content's items are appended.
                    if (0 == receivedSession.FolderAssembleHelper.FragmentCacheSize)
                    {
                        TransferSessionBackupService.Instance.CleanSessionAsync();
                    }
                    TransferSessionBackupService.Instance.AppendSessionContentAsync(receivedSession.ID, folderMessageContent.ID, folderMessageContent.Itemlist);
                    // AddPortion returns the content accumulated so far for this folder ID, not
                    // just the fragment passed in.
                    FolderMessageContent folderMessageContentResult = receivedSession.FolderAssembleHelper.AddPortion(folderMessageContent.ID, folderMessageContent);

                    // Example: with fragment_count 5, the folder completes only when FragmentEnd
                    // is set and ReceiveCount has reached 5. Earlier fragments just stay cached.
                    if (folderMessageContentResult.FragmentEnd && (folderMessageContentResult.ReceiveCount == folderMessageContentResult.FragmentCount))
                    {
                        Logger.Trace("Fragement count: {0}, receive file Item count:{1}", folderMessageContentResult.FragmentCount, folderMessageContentResult.Itemlist.Count);
                        CoreItemManager.ToItemContentTree(folderMessageContentResult, false);
                        var result = CoreItemManager.ToCoreDirectoryInfo(folderMessageContentResult, Context);
                        OnGetWholeFolderMessageContent(receivedSession, result);
                    }
                }
                else
                {
                    LogHelper.LogError("FolderMessageHandler::can not get session");
                }
            }
        }

        /// <summary>
        /// Folder Message:
        /// { "Category" : "file", "ContentsID" : "contents_1.0", "Size" : 203456, "Date" : 1024345678, "Deleted" :
        /// 0/1, "FileID" : "1_c92f375c5d325e3e35d0949b9b1eba", "HasThumb" : 0/1, "Name" : "sample.zip", "Path" :
        /// "/Sdcard/Download/sample.zip", "Type" : "file", "Version" : "1.2"},
        /// </summary>
        /// <param name="message">{JSON string}</param>
        private void FilesMessageHandler(Message message)
        {
            var fileMessage = FilesMessage.CreateFromMessageBase(message);
            if (fileMessage == null) return;

            string sessionId = null;
            foreach (var fileContent in fileMessage.MessageContents)
            {
                if (string.IsNullOrEmpty(fileContent.SessionID) && null == sessionId)
                {
                    sessionId = Guid.NewGuid().ToString("N");
                    var session = new CoreSession(Context, sessionId, fileMessage.MessageContents.Count());

                    fileContent.SessionID = session.ID;
                    Context.IncomingSessionsHelper.Add(session);
                }

                if (string.IsNullOrEmpty(fileContent.SessionID))
                {
                    fileContent.SessionID = sessionId;
                }
                else
                {
                    sessionId = fileContent.SessionID;
                }

                var session_ = Context.IncomingSessionsHelper.GetSession(sessionId);

                // The item is converted and the before-transfer event fires even when no session
                // is found, and the event fires before ShareType is set to Receive.
                var item = CoreItemManager.ToCoreFileInfo(fileContent, Context);

                Context.FireBeforeTransferSpecialFileItemEvent(item);

                item.ShareType = CoreShareType.Receive;

                if (session_ != null)
                {
                    session_.AddTopItem(item);

                    // Equality again: the item-list event fires only when the last expected item
                    // is added.
                    if (session_.Capacity == session_.ItemsCount)
                    {
                        Context.FireItemListReceivedEvent(session_.ID, session_.TopItems);
                    }
                }
                else
                {
                    LogHelper.LogError("FilesMessageHandler::can not get session");
                }
            }
        }

        /// <summary>
        /// { "request_id" : "1", "source_device" : { "device_sn" : "091f2818ae99", "device_name" : "Column 4" },
        /// "target_device" : { "device_sn" : "qwerty091f281", "device_name" : "Column 4" }, "message_type" : "cmd message",
        /// "packet_type" : "message", "content" : { "session" : "sessionTaskId_containerItemId" } }
        /// </summary>
        /// <param name="message"></param>
        private void SessionMessageHandler(Message message)
        {
            var sessionMessage = SessionMessage.CreateFromMessageBase(message);
            if (sessionMessage == null) return;

            var id = sessionMessage.MessageContent.SessionID;
            var count = sessionMessage.MessageContent.Count;

            Logger.Trace("SessionMessageHandler: Received session ID: {0} with count: {1}", id, count);

            var session = new CoreSession(Context, id, sessionMessage.MessageContent.Count);
            Context.IncomingSessionsHelper.Add(session);
        }

        /// <summary>
        /// Static handler for every subscribed channel's MessageReceived. Events from a sender that
        /// is not a CommandChannel are ignored.
        /// </summary>
        internal static void MessageProcessing(object sender, MessageReceivedEventArgs args)
        {
            var channel = sender as CommandChannel;
            if (channel == null)
            {
                return;
            }
            if (MessageProcessors.ContainsKey(args.Message.SourceDeviceID))
            {
                var processor = MessageProcessors[args.Message.SourceDeviceID];
                // The sending channel replaces the stored one, so replies from handlers go back
                // over the channel that most recently delivered a message from this device.
                processor.Context.CommandChannel = channel ;
                processor.OnReceivedMessage(args.Message);
                return;
            }

            // New client.
            if ((args.Message.PacketType == "presence") || (args.Message.MessageType == "user_presence"))
            {
                var presenceMessage = PresenceMessage.CreateFromMessageBase(args.Message);
                if (presenceMessage == null) return;

                // If it's a offline message, means client was lost the message about 'leave' from server
                // we need clearn all sessions
                if (!presenceMessage.IsOnline)
                {
                    try
                    {
                        var devices = new List<string>();
                        foreach (var processor in MessageProcessors.Values)
                        {
                            devices.Add(processor.Context.TargetDevice.ID);
                        }
                        devices.ForEach(device =>
                        {
                            MessageProcessors[device].Context.Status = CoreContextStatus.Disconnection_Integrated;
                        });

                    }
                    catch (Exception ex)
                    {
                        LogHelper.LogError("An error occur when updatting message processors: {0}", ex.Message);
                    }
                    return;
                }

                // The new context is not passed through PresenceMessageHandler, so this first
                // presence message does not set Connection_Completed.
                var context = new CoreContext()
                {
                    CommandChannel = channel,
                    TargetDevice = CoreDevice.FromMessage(presenceMessage, args.RemoteIPEndPoint),
                    IsRecovery = presenceMessage.IsRecovery
                };

                // Stored under the message's source device ID, the key used for lookups above.
                // Messenger subscribers on "PeerRequestToken" then receive the new context.
                MessageProcessors.Add(args.Message.SourceDeviceID, new MessageProcessor(context));
                Messenger.Default.Send<CoreContext>(context, "PeerRequestToken");
                
            }
        }

        /// <summary>
        /// CMD Message:
        /// { "request_id" : "1.2-3", "source_device" : { "device_sn" : "091f2818ae1b", "device_name" : "Column 4" },
        /// "target_device" : { "device_sn" : "procDesktop_tansfer_beginDevice", "device_name" : "Column 4" },
        /// "message_type" : "cmd message", "packet_type" : "message", "content" : { "command" : 1, "param" :"new" } }
        /// </summary>
        /// <param name="message"></param>
        private void CmdMessageHandler(Message message)
        {
            var cmdMessage = CmdMessage.CreateFormMessageBase(message);
            if (cmdMessage == null) return;
            Context.CmdReceivedEvent(cmdMessage.MessageID, cmdMessage.MessageContent.Command, cmdMessage.MessageContent.Param);
        }

        /// <summary>
        /// Saves references to all 'MessageProcessor' objects by their unique identifiers (ClientID).
        /// </summary>
        public static readonly IDictionary<string, MessageProcessor> MessageProcessors = new Dictionary<string, MessageProcessor>();
    }
}

/*
 * Dispatches pipe messages by TransDataType to a fixed set of USB handler objects, and relays
 * messages between those handlers by ID. One handler instance is registered under several message
 * types, so the dictionary's values contain repeats. The table is filled once, when the singleton
 * is created. HandleMessage is the entry point for incoming messages, while TransferMsg lets one
 * handler reach another through FindHandleById.
 */
using DataMigration.Utilities;
using DMigration.NamedPipeProtocol;
using System.Collections.Generic;
using System.Linq;

namespace dmService.ViewModel.USB
{
    public class USBRouter
    {
        public static USBRouter Instance { get { return m_instance; } }

        /// <summary>
        /// Built by the static initializer, so the handler table is complete before Instance is
        /// first read.
        /// </summary>
        private static readonly USBRouter m_instance = new USBRouter();

        private Dictionary<TransDataType, HandlerBase> handlers = new Dictionary<TransDataType, HandlerBase>();

        private USBRouter()
        {
            InitRounter();   
        }

        private void InitRounter()
        {
            // Dictionary.Add throws on a repeated key, so the table is emptied before registering,
            // and each message type below must appear only once.
            handlers.Clear();

            USBLoadLocalFilesHandle _localFileHandle = new USBLoadLocalFilesHandle("USBLoadLocalFilesHandle");
            handlers.Add(TransDataType.LOAD_CORE_COUNT_IN_USB_MODE, _localFileHandle);
            handlers.Add(TransDataType.LOAD_CORE_ITEMS_IN_USB_MODE, _localFileHandle);
            handlers.Add(TransDataType.LOAD_ERROR_FILE_ITEMS, _localFileHandle);

            USBTransferProgressHandle _fileTransferHandle = new USBTransferProgressHandle("USBTransferProgressHandle");
            handlers.Add(TransDataType.USB_PROGRESS_SEND, _fileTransferHandle);
            handlers.Add(TransDataType.USB_PROGRESS_END, _fileTransferHandle);
            handlers.Add(TransDataType.USB_WARNING_LESS_THAN_ERR_SIZE, _fileTransferHandle);
            handlers.Add(TransDataType.USB_WARNING_LARGER_THAN_LIMITED_TIME, _fileTransferHandle);
            handlers.Add(TransDataType.PROGRESS_PAUSE_BEGIN_REQUEST, _fileTransferHandle);
            handlers.Add(TransDataType.PROGRESS_PAUSE_END_REQUEST, _fileTransferHandle);
            handlers.Add(TransDataType.USB_APP_WARNING, _fileTransferHandle);
            handlers.Add(TransDataType.USB_ITEM_STATUS_UPDATE, _fileTransferHandle);
            handlers.Add(TransDataType.USB_FILE_ENCRYPTED_ENDED, _fileTransferHandle);

            USBMigrateHandle _migrateHandle = new USBMigrateHandle("USBMigrateHandle");
            handlers.Add(TransDataType.USB_MIGRATE_START, _migrateHandle);
            handlers.Add(TransDataType.USB_MIGRATE_END, _migrateHandle);

            USBReportHandle _reportHandle = new USBReportHandle("USBReportHandle");
            handlers.Add(TransDataType.USB_REPORT_MIGRATION_RESULT, _reportHandle);
            handlers.Add(TransDataType.USB_REPORT_USER_BEHAVIOUR, _reportHandle);
        }

        public bool HandleMessage(TransDataType msgType, object obj)
        {
            // An unknown type returns false without invoking anything, so the caller can tell
            // unhandled messages apart.
            if (!handlers.ContainsKey(msgType))
                return false;
            handlers[msgType].Invoke(msgType, obj);
            return true;
        }

        private HandlerBase FindHandleById(string id)
        {
            // Returns the first handler whose ID matches, or null if none does; because the
            // repeats are the same instances, the order of the values does not matter.
            foreach (var item in handlers.Values)
            {
                if (item.ID == id)
                    return item;
            }
            return null;
        }

        public void TransferMsg(string from, string to, params object[] obj)
        {
            HandlerBase handler = FindHandleById(to);
            // A target ID with no registered handler drops the message silently.
            if (handler == null)
                return;
            handler.ReceivedFromHandle(from,obj);
        }
    }
}

/*
 * Holds string constants used as message tokens, grouped by feature: login and register, transfer
 * events, the new PC side, the Dropbox old PC side, statistics, uninstall and URL checks. Each
 * constant's value is spelled exactly like its own name, so no two tokens share a value as long as
 * their names differ. Because these are compile-time constants, their values are copied into any
 * assembly that references them, so changing a value means rebuilding those assemblies as well.
 */
namespace DataMigration.ViewModel
{
    public class Tokens
    {
        #region login Token_Login_Logging
        /// <summary>
        /// Login and register each come as three tokens: in progress, success and failure. The
        /// spelling "Faild" is part of the value, so any code that matches on the text must use
        /// that same spelling.
        /// </summary>
        public const string Token_Login_Logging = "Token_Login_Logging";
        public const string Token_Login_Success = "Token_Login_Success";
        public const string Token_Login_Faild = "Token_Login_Faild";
        public const string Token_Register_Logging = "Token_Register_Logging";
        public const string Token_Register_Success = "Token_Register_Success";
        public const string Token_Register_Faild = "Token_Register_Faild";
        #endregion
        #region new Transfer

        /// <summary>
        /// These names mirror the hooks on LDMModule (ItemBytesTransferredUpdated, CmdReceived,
        /// item list and status), so each kind of transfer event has its own channel.
        /// </summary>
        public const string Token_Transfer_FileReceiveStatusChanged = "Token_Transfer_FileReceiveStatusChanged";
        public const string Token_Transfer_ItemBytesTransferredUpdated = "Token_Transfer_ItemBytesTransferredUpdated";

        public const string Token_Transfer_ItemListReceiveFinished = "Token_Transfer_ItemListReceiveFinished";
        public const string Token_Transfer_CmdReceive = "Token_Transfer_CmdReceive";

        #endregion

        #region transfer - new pc
        /// <summary>
        /// One token for each piece of module state, matching LDMModule's ItemCount, Scanned,
        /// Finished and progress properties, plus extra channels for system settings progress, the
        /// current item and the file list.
        /// </summary>
        public const string Token_NewPCTransferViewModel_ItemCount = "Token_NewPCTransferViewModel_ItemCount";
        public const string Token_NewPCTransferViewModel_Scanned = "Token_NewPCTransferViewModel_Scanned";
        public const string Token_NewPCTransferViewModel_Finished = "Token_NewPCTransferViewModel_Finished";
        public const string Token_NewPCTransferViewModel_Progress = "Token_NewPCTransferViewModel_Progress";
        public const string Token_NewPCTransferViewModel_SysSettings_Progress = "Token_NewPCTransferViewModel_SysSettings_Progress";
        public const string Token_NewPCTransferViewModel_TransferringItem = "Token_NewPCTransferViewModel_TransferringItem";
        public const string Token_NewPCTransferViewModel_FileList = "Token_NewPCTransferViewModel_FileList";

        public const string Token_NewPCTransferViewModel_RootDrivesSelectedFilesInfo = "Token_NewPCTransferViewModel_RootDrivesSelectedFilesInfo";

        public const string Token_NewPCTransferViewModel_FastMigrationChosenResponse = "Token_NewPCTransferViewModel_FastMigrationChosenResponse";
        public const string Token_NewPCTransferViewModel_MappedDrivers_Finish = "Token_NewPCTransferViewModel_MappedDrivers_Finish";

        #endregion

        #region transfer - dropbox old pc
        /// <summary>
        /// This set parallels the new PC set, but it has no system settings, selected drives, fast
        /// migration or mapped drive tokens.
        /// </summary>
        public const string Token_DropboxOldPCTransferViewModel_ItemCount = "Token_DropboxOldPCTransferViewModel_ItemCount";
        public const string Token_DropboxOldPCTransferViewModel_Scanned = "Token_DropboxOldPCTransferViewModel_Scanned";
        public const string Token_DropboxOldPCTransferViewModel_Finished = "Token_DropboxOldPCTransferViewModel_Finished";
        public const string Token_DropboxOldPCTransferViewModel_Progress = "Token_DropboxOldPCTransferViewModel_Progress";
        public const string Token_DropboxOldPCTransferViewModel_TransferringItem = "Token_DropboxOldPCTransferViewModel_TransferringItem";
        public const string Token_DropboxOldPCTransferViewModel_FileList = "Token_DropboxOldPCTransferViewModel_FileList";

        #endregion

        #region Statistics

        /// <summary>
        /// A single token for summary information.
        /// </summary>
        public const string Token_Operation_SummaryInfo = "Token_Operation_SummaryInfo";

        #endregion

        /// <summary>
        /// Start and Done tokens share a prefix, so each operation has one token for each end.
        /// </summary>
        public const string Token_Operation_Uninstall_Start = "Token_Operation_Uninstall_Start";
        public const string Token_Operation_Uninstall_Done = "Token_Operation_Uninstall_Done";

        public const string Token_Operation_CheckURL_Start = "Token_Operation_CheckURL_Start";
        public const string Token_Operation_CheckURL_Done = "Token_Operation_CheckURL_Done";

    }
}

namespace DataMigration.ViewModel
{
    /// <summary>
    /// Provide token string.
    /// </summary>
    public class Tokens
    {
        /// <summary>
        /// Event reports logging state
        /// </summary>
        public const string Token_Login_Logging = "Token_Login_Logging";
        /// <summary>
        /// Event reports login successfully
        /// </summary>
        public const string Token_Login_Success = "Token_Login_Success";
        /// <summary>
        /// Event reports login failed
        /// </summary>
        public const string Token_Login_Faild = "Token_Login_Faild";
        /// <summary>
        /// Event reports register action
        /// </summary>
        public const string Token_Register_Logging = "Token_Register_Logging";
        /// <summary>
        /// Event reports register successfully, and login
        /// </summary>
        public const string Token_Register_Success = "Token_Register_Success";
        /// <summary>
        /// Event reports register failed
        /// </summary>
        public const string Token_Register_Faild = "Token_Register_Faild";
        /// <summary>
        /// Event reports file receive status change
        /// </summary>
        public const string Token_Transfer_FileReceiveStatusChanged = "Token_Transfer_FileReceiveStatusChanged";
        /// <summary>
        /// Event reports item bytes transferred update
        /// </summary>
        public const string Token_Transfer_ItemBytesTransferredUpdated = "Token_Transfer_ItemBytesTransferredUpdated";
        /// <summary>
        /// Event reports receiving item list has finished
        /// </summary>
        public const string Token_Transfer_ItemListReceiveFinished = "Token_Transfer_ItemListReceiveFinished";
        /// <summary>
        /// Event reports cmd request
        /// </summary>
        public const string Token_Transfer_CmdReceive = "Token_Transfer_CmdReceive";

        /// <summary>
        /// Event reports new pc, request old pc scan
        /// </summary>
        public const string Token_NewPCTransferViewModel_ItemCount = "Token_NewPCTransferViewModel_ItemCount";
        /// <summary>
        /// Event reports new pc, request old pc scan
        /// </summary>
        public const string Token_NewPCTransferViewModel_Scanned = "Token_NewPCTransferViewModel_Scanned";
        /// <summary>
        /// Event reports system settings scan failed
        /// </summary>
        public const string Token_NewPCTransferViewModel_SysSettingScanFailed = "Token_NewPCTransferViewModel_SysSettingScanFailed";
        /// <summary>
        /// Event reports new pc, request old pc transfer request finished
        /// </summary>
        public const string Token_NewPCTransferViewModel_Finished = "Token_NewPCTransferViewModel_Finished";
        /// <summary>
        /// Event reports new pc, request old pc transferred size prgress
        /// </summary>
        public const string Token_NewPCTransferViewModel_Progress = "Token_NewPCTransferViewModel_Progress";
        /// <summary>
        /// Event reports new pc, request old pc transferred size prgress
        /// </summary>
        public const string Token_NewPCTransferViewModel_SysSettings_Progress = "Token_NewPCTransferViewModel_SysSettings_Progress";
        /// <summary>
        /// Event reports transferring item
        /// </summary>
        public const string Token_NewPCTransferViewModel_TransferringItem = "Token_NewPCTransferViewModel_TransferringItem";
        /// <summary>
        /// Send file list for transfer
        /// </summary>
        public const string Token_NewPCTransferViewModel_FileList = "Token_NewPCTransferViewModel_FileList";
        /// <summary>
        /// Messenger token for the selected-file summary of the root drives. Like every token here,
        /// its value equals its own name, so renaming the constant without changing the string
        /// keeps old senders and receivers matched, while changing only the string breaks them.
        /// </summary>
        public const string Token_NewPCTransferViewModel_RootDrivesSelectedFilesInfo = "Token_NewPCTransferViewModel_RootDrivesSelectedFilesInfo"; 
        /// <summary>
        /// Judge whether local device is enough for selected total data
        /// </summary>
        public const string Token_NewPCTransferViewModel_SelectedFilesCheckSpace = "Token_NewPCTransferViewModel_SelectedFilesCheckSpace";
        /// <summary>
        /// Get response result of fast migration.
        /// </summary>
        public const string Token_NewPCTransferViewModel_FastMigrationChosenResponse = "Token_NewPCTransferViewModel_FastMigrationChosenResponse";

        /// <summary>
        /// Notify old pc mapped driver transfer finish
        /// </summary>
        public const string Token_NewPCTransferViewModel_MappedDrivers_Finish = "Token_NewPCTransferViewModel_MappedDrivers_Finish";


        /// <summary>
        /// Event reports old pc via dropbox, request new pc transfer request finished
        /// </summary>
        public const string Token_DropboxOldPCTransferViewModel_ItemCount = "Token_DropboxOldPCTransferViewModel_ItemCount";
        /// <summary>
        /// Event report dropbox old pc scanned
        /// </summary>
        public const string Token_DropboxOldPCTransferViewModel_Scanned = "Token_DropboxOldPCTransferViewModel_Scanned";
        /// <summary>
        /// Event reports old pc via dropbox, request new pc transfer request finished
        /// </summary>
        public const string Token_DropboxOldPCTransferViewModel_Finished = "Token_DropboxOldPCTransferViewModel_Finished";
        /// <summary>
        /// Event reports old pc via dropbox, new pc transferred size prgress
        /// </summary>
        public const string Token_DropboxOldPCTransferViewModel_Progress = "Token_DropboxOldPCTransferViewModel_Progress";
        /// <summary>
        /// Event reports old pc dropbox transferring item
        /// </summary>
        public const string Token_DropboxOldPCTransferViewModel_TransferringItem = "Token_DropboxOldPCTransferViewModel_TransferringItem";
        /// <summary>
        /// Send file list for transfer
        /// </summary>
        public const string Token_DropboxOldPCTransferViewModel_FileList = "Token_DropboxOldPCTransferViewModel_FileList";

        /// <summary>
        /// Event reports operation summary info
        /// </summary>
        public const string Token_Operation_SummaryInfo = "Token_Operation_SummaryInfo";
        /// <summary>
        /// Event reports operation of uninstall lma start
        /// </summary>
        public const string Token_Operation_Uninstall_Start = "Token_Operation_Uninstall_Start";
        /// <summary>
        /// Event reports operation of uninstall lma end
        /// </summary>
        public const string Token_Operation_Uninstall_Done = "Token_Operation_Uninstall_Done";
        /// <summary>
        /// Event reports operation of check url start
        /// </summary>
        public const string Token_Operation_CheckURL_Start = "Token_Operation_CheckURL_Start";
        /// <summary>
        /// Event reports operation of check url done
        /// </summary>
        public const string Token_Operation_CheckURL_Done = "Token_Operation_CheckURL_Done";
    }
}

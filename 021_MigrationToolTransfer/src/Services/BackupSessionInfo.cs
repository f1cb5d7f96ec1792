using System;

namespace MigrationTool.Transfer.Services
{
    public class BackupSessionInfo
    {
        public string SessionId { get; set; }
        public string SessionOwnner { get; set; }
        public RecoverCategory RecoverCategory { get; set; }
        public string SessionExtraInfo { get; set; }

        /// <summary>
        /// true:when user delete some file
        /// </summary>
        public bool IsRecover { get; set; }

        /// <summary>
        /// total size by byte
        /// </summary>      
        public Int64 TotalSize { get; set; }

        /// <summary>
        /// file count
        /// </summary>      
        public long FileCount { get; set; }

        public bool IsCustomizeMigration { get; set; }

        #region for optimization logic of filtering folder 
        /// <summary>
        /// verify the data files(User Folder) include "My Documents" "My Pictures" "My Music" "My Videos" "Desktop" "Downloads" "Favorites" were backuped when the "IncludeRecentFiles" is false
        /// </summary>
        public bool SystemFolderFilesChosenInFastMigration { get; set; }

        /// <summary>
        /// verify the data files(User Folder) were backuped when the "IncludeRecentFiles" is true
        /// </summary>
        public bool RecentFilesChosenInFastMigration { get; set; }
        #endregion
    }

    public enum RecoverCategory
    {
        Category_Done,

        /// <summary>
        /// 所有文件先恢复到新机器的用户桌面文件夹（可能是系统重装，新增用户，以Administrator账户登陆Windows）
        /// </summary>
        PcToPc_migration,

        /// <summary>
        /// 所有文件先恢复到旧机的用户桌面文件夹（可能是系统重装，旧机使用但上传了文件到云端，或者旧机因为Windows系统故障无法启动）
        /// </summary>
        OldPcToCloud_migration,
        /// <summary>
        /// 所有文件先恢复到新机的用户桌面文件夹（可能是系统重装，新机直接登陆：旧机上传到云备份）
        /// </summary>
        CloudToNewPc_migration,

    }
}

/*
 * Data for USB transfers. USBJsonConfig wraps a USBConfigBackupInfomation record that describes
 * one backup. USBTransferReport lists FileItem records together with the total time and root
 * folder. USBTransferError pairs an error type with a message. MigrateFolder.FromDirectoryInfo
 * copies FileCount, FileTotalSize, IfEndBackup, isEncrypted and Qwertasdfg from a
 * USBConfigBackupInfomation.
 */
using System;
using System.Collections.Generic;

namespace DMigration.NamedPipeProtocol
{
    public class USBJsonConfig
    {
        public USBConfigBackupInfomation BackupInfomation { get; set; }

        /// <summary>
        /// The backup record is created in the constructor, so BackupInfomation is not null on a
        /// new config. Its numeric fields start at zero, and its strings start as null.
        /// </summary>
        public USBJsonConfig()
        {
            BackupInfomation = new USBConfigBackupInfomation();
        }
    }

    public class USBConfigBackupInfomation
    {
        public string TaskName { get; set; }

        public string LMAVersion { get; set; }

        public string ProtocolVersion { get; set; }

        public int IfEndBackup { get; set; }

        public string StartBackup { get; set; }

        public string EndBackup { get; set; }

        public int IfSmallFiles { get; set; }

        public Int64 FileCount { get; set; }

        public Int64 FileTotalSize { get; set; }

        public int IfEnableTaskResume { get; set; }

        public bool isEncrypted { get; set; }

        public string Qwertasdfg { get; set; }

        /// <summary>
        /// Holds SettingsType bits combined with OR. A value of zero is None.
        /// </summary>
        public SettingsType UsbSettings { get; set; }
    }

    public class USBTransferReport
    {
        // 文件列表
        public List<FileItem> Files { get; set; }

        // 恢复所有文件总用时
        public Int64 TotalSeconds { get; set; }

        // 根文件夹路径
        public string RootFolderPath { get; set; }

        // 是否是备份
        public Boolean IsBackup { get; set; }
    }

    public class USBTransferError
    {
        //　错误类型
        public USBTransferErrorType errType { get; set; }

        // 错误信息
        public string errMsg { get; set; }
    }
}

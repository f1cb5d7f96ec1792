/*
 * Describes one backup folder found on a drive. FromDirectoryInfo builds it from the folder's
 * DirectoryInfo and the USBConfigBackupInfomation read for it. Each call assigns a new random
 * Guid, so two calls for the same folder give different Guid values.
 */
using DMigration.NamedPipeProtocol;
using System;

namespace CommonModel.Models
{
    public class MigrateFolder
    {
        public string DriveName { get; set; }

        public string Salt { get; set; }

        public string FolderName { get; set; }

        public string Guid { get; set; }

        public DateTime LastWriteTimeUtc { get; set; }
        
        public long FileCount { get; set; }
        
        public long FileTotalSize { get; set; }

        public int IfEndBackup { get; set; }

        public bool IsEncrypted { get; set; }

        public static MigrateFolder FromDirectoryInfo(string drive_name, System.IO.DirectoryInfo dir_info, USBConfigBackupInfomation backup_info)
        {
            // All three arguments are required. The exception does not name which argument was
            // null.
            if (drive_name == null || dir_info == null || backup_info == null)
            {
                throw new ArgumentNullException();
            }

            // The Guid is generated here and never taken from the inputs. Callers that need a
            // stable id must keep the returned object.
            var guid = System.Guid.NewGuid().ToString();

            // Salt is copied from Qwertasdfg and IsEncrypted from isEncrypted. FileCount,
            // FileTotalSize and IfEndBackup are copied unchanged from the backup info.
            return new MigrateFolder()
            {
                DriveName = drive_name,
                FolderName = dir_info.Name,
                LastWriteTimeUtc = dir_info.LastWriteTimeUtc,
                Guid = guid,
                FileCount = backup_info.FileCount,
                FileTotalSize = backup_info.FileTotalSize,
                IfEndBackup = backup_info.IfEndBackup,
                IsEncrypted = backup_info.isEncrypted,
                Salt = backup_info.Qwertasdfg,
            };
        }
    }
}

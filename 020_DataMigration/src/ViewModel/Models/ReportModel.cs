using DMigration.NamedPipeProtocol;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace DataMigration.Model.USB
{
    /// <summary>
    /// One file of a USB report: the service's FileItem plus the check box of the failed list.
    /// </summary>
    public class ReportFileItem : FileItem, INotifyPropertyChanged
    {
        private bool _isChecked;

        public event PropertyChangedEventHandler PropertyChanged;

        public ReportFileItem(FileItem item) : base(item.ID)
        {
            SessionId = item.SessionId;
            Name = item.Name;
            Size = item.Size;
            SrcPath = item.SrcPath;
            RealSrcPath = item.RealSrcPath;
            DstPath = item.DstPath;
            RealDstPath = item.RealDstPath;
            TmpPath = item.TmpPath;
            TransferredSize = item.TransferredSize;
            LastWriteTime = item.LastWriteTime;
            FileStatus = item.FileStatus;
            ErrorType = item.ErrorType;
            Type = item.Type;
            CategoryType = item.CategoryType;
            ErrorMsg = item.ErrorMsg;
        }

        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                _isChecked = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsChecked"));
            }
        }
    }

    /// <summary>
    /// The report of one USB backup or restore (from USBTransferReport): the files split into
    /// succeeded (BackupComplete / RestoreComplete) and failed (every other status), the bytes
    /// moved, the duration and the task folder on the drive.
    /// </summary>
    public class ReportModel
    {
        public ReportModel()
        {
            SuccessFiles = new List<ReportFileItem>();
            FailedFiles = new List<ReportFileItem>();
        }

        public ReportModel(List<FileItem> files) : this()
        {
            if (files == null)
            {
                return;
            }
            foreach (FileItem file in files.Where(f => f != null))
            {
                if (file.FileStatus == USBFileStatus.BackupComplete || file.FileStatus == USBFileStatus.RestoreComplete)
                {
                    SuccessFiles.Add(new ReportFileItem(file));
                }
                else
                {
                    FailedFiles.Add(new ReportFileItem(file));
                }
            }
        }

        public bool IsBackup { get; set; }

        public List<ReportFileItem> SuccessFiles { get; set; }

        public List<ReportFileItem> FailedFiles { get; set; }

        public int SuccessCount
        {
            get { return SuccessFiles == null ? 0 : SuccessFiles.Count; }
        }

        public int FailedCount
        {
            get { return FailedFiles == null ? 0 : FailedFiles.Count; }
        }

        /// <summary>Bytes of the succeeded files.</summary>
        public Int64 TransferSize
        {
            get { return SuccessFiles == null ? 0 : SuccessFiles.Sum(f => f.Size); }
        }

        /// <summary>Duration of the transfer in seconds.</summary>
        public Int64 TotolSeconds { get; set; }

        /// <summary>The task folder on the USB drive.</summary>
        public string USBFolder { get; set; }
    }
}

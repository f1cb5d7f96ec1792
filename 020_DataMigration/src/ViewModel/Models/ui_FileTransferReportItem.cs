using DMigration.NamedPipeProtocol;
using System.ComponentModel;

namespace DataMigration.Model
{
    /// <summary>
    /// One row of the LAN transfer result lists: the service's FileTransferReportItem plus the
    /// row's status text and the check box of the failed list.
    /// </summary>
    public class ui_FileTransferReportItem : FileTransferReportItem, INotifyPropertyChanged
    {
        private bool _isChecked;

        public event PropertyChangedEventHandler PropertyChanged;

        public ui_FileTransferReportItem()
        {
        }

        public ui_FileTransferReportItem(FileTransferReportItem item, bool succeeded)
        {
            ID = item.ID;
            Category = item.Category;
            filePath_Old = item.filePath_Old;
            filePath_New = item.filePath_New;
            filePath_Full = item.filePath_Full;
            fileName = item.fileName;
            isFolder = item.isFolder;
            fileIcon = item.fileIcon;
            newPathColor = item.newPathColor;
            failRason = item.failRason;
            ErrorType = item.ErrorType;
            size = item.size;
            lastWriteTime = item.lastWriteTime;
            Status = succeeded ? Properties.Resources.FileList_Successful : Properties.Resources.FileList_Faild;
        }

        /// <summary>The status column: success or failure text.</summary>
        public string Status { get; set; }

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
}

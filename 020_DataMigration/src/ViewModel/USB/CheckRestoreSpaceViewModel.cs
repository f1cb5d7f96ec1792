/*
 * Asks the service over the named pipe whether the PC has room for a USB backup and turns its
 * reply into a flag and events. Requests leave through SendMessage and replies come back later in
 * OnReceiveMessage, which only InitCommand subscribes, so InitCommand must run before the other
 * two commands or their answers go unheard. Both reply kinds pass through ParseAnswer, which
 * updates TotalLocalFreeSize as a side effect. Only the compare reply updates HasEnoughSpace; the
 * check reply is just forwarded to SpaceCheckedEventBeforeMigrate.
 */
using CommonModel.Models;
using DataMigration.Model;
using DataMigration.Utilities;
using DMigration.NamedPipeProtocol;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Newtonsoft.Json.Linq;
using System;

namespace DataMigration.ViewModel.USB
{
    /// <summary>
    /// Free space on the PC against a USB backup folder (RestoreFolderSelectPage).
    /// CompareSpaceForBackupCommand compares the selected folder's total size with the PC's free
    /// space (Data_CompareSpaceBackup → USB_BACKUP_SPACE_COMPARE_END) and raises SpaceCheckedEvent;
    /// CheckSpaceForBackupCommand, before the restore starts, has the service check the folder's
    /// files drive by drive (Data_CheckSpaceBackup with the folder's Guid →
    /// USB_BACKUP_SPACE_CHECK_END) and raises SpaceCheckedEventBeforeMigrate. Both answers are
    /// JSON {SpaceEnough, PCFreeSpace}. A singleton.
    /// </summary>
    public class CheckRestoreSpaceViewModel : ViewModelBase
    {
        private static readonly object _lock = new object();
        private static CheckRestoreSpaceViewModel _instance;

        private long _selectedSize;
        private long _totalLocalFreeSize;
        /// <summary>
        /// Starts true, so the flag reads as enough until the first compare answer sets it.
        /// </summary>
        private bool _hasEnoughSpace = true;
        private RelayCommand _initCommand;
        private RelayCommand<MigrateFolder> _checkSpaceForBackupCommand;
        private RelayCommand<MigrateFolder> _compareSpaceForBackupCommand;

        public static CheckRestoreSpaceViewModel GetInstance()
        {
            lock (_lock)
            {
                return _instance ?? (_instance = new CheckRestoreSpaceViewModel());
            }
        }

        public event Action<bool> SpaceCheckedEvent;
        public event Action<bool> SpaceCheckedEventBeforeMigrate;

        /// <summary>Bytes of the selected backup folder.</summary>
        public long SelectedSize
        {
            get { return _selectedSize; }
            set { Set(() => SelectedSize, ref _selectedSize, value); }
        }

        /// <summary>Free bytes on all the PC's drives, from the last answer.</summary>
        public long TotalLocalFreeSize
        {
            get { return _totalLocalFreeSize; }
            set { Set(() => TotalLocalFreeSize, ref _totalLocalFreeSize, value); }
        }

        public bool HasEnoughSpace
        {
            get { return _hasEnoughSpace; }
            set { Set(() => HasEnoughSpace, ref _hasEnoughSpace, value); }
        }

        public RelayCommand InitCommand
        {
            get
            {
                return _initCommand ?? (_initCommand = new RelayCommand(() =>
                {
                    SelectedSize = 0;
                    HasEnoughSpace = true;
                    // Removing before adding keeps a single subscription however often InitCommand
                    // runs; without it, each run would add another handler and each answer would
                    // raise the events several times. Removing a handler that is not attached does
                    // nothing.
                    PublicData.Instance.namedPipeClient.OnReceiveMessage -= OnReceiveMessage;
                    PublicData.Instance.namedPipeClient.OnReceiveMessage += OnReceiveMessage;
                    // Compares a size of 0, so that even before any folder is chosen the reply
                    // brings PCFreeSpace into TotalLocalFreeSize and sets HasEnoughSpace.
                    PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.Data_CompareSpaceBackup, "0");
                }));
            }
        }

        public RelayCommand<MigrateFolder> CheckSpaceForBackupCommand
        {
            get
            {
                return _checkSpaceForBackupCommand ?? (_checkSpaceForBackupCommand = new RelayCommand<MigrateFolder>(folder =>
                {
                    // A null folder is answered at once with false, on the caller's thread,
                    // without a round trip to the service.
                    if (folder == null)
                    {
                        SpaceCheckedEventBeforeMigrate?.Invoke(false);
                        return;
                    }
                    // Only the folder's Guid is sent; the answer arrives later through
                    // OnReceiveMessage as USB_BACKUP_SPACE_CHECK_END.
                    PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.Data_CheckSpaceBackup, folder.Guid);
                }));
            }
        }

        public RelayCommand<MigrateFolder> CompareSpaceForBackupCommand
        {
            get
            {
                return _compareSpaceForBackupCommand ?? (_compareSpaceForBackupCommand = new RelayCommand<MigrateFolder>(folder =>
                {
                    // A null folder is compared as 0 bytes rather than refused, so the page still
                    // gets a SpaceCheckedEvent. The size goes as decimal text, for example
                    // "1048576" for a folder of 1 MiB.
                    long size = folder == null ? 0 : folder.FileTotalSize;
                    PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.Data_CompareSpaceBackup, size.ToString());
                }));
            }
        }

        private void OnReceiveMessage(int type, object args)
        {
            // The handler sees every message on the shared pipe client; any other type is ignored.
            switch ((TransDataType)type)
            {
                case TransDataType.USB_BACKUP_SPACE_COMPARE_END:
                    {
                        bool enough = ParseAnswer(args);
                        // HasEnoughSpace is set before the event fires, so handlers that read it
                        // see the new answer.
                        HasEnoughSpace = enough;
                        SpaceCheckedEvent?.Invoke(enough);
                    }
                    break;
                case TransDataType.USB_BACKUP_SPACE_CHECK_END:
                    SpaceCheckedEventBeforeMigrate?.Invoke(ParseAnswer(args));
                    break;
            }
        }

        /// <summary>Reads SpaceEnough and stores PCFreeSpace; a bad answer counts as not enough.</summary>
        private bool ParseAnswer(object args)
        {
            try
            {
                // Null args make ToString throw, and text that is not JSON, or a value that cannot
                // convert, also lands in the catch.
                JObject answer = JObject.Parse(args.ToString());
                // Free space is stored before SpaceEnough is read. So a reply with a valid
                // PCFreeSpace but an unreadable SpaceEnough still updates TotalLocalFreeSize, yet
                // returns false.
                TotalLocalFreeSize = answer.Value<long>("PCFreeSpace");
                return answer.Value<bool>("SpaceEnough");
            }
            catch (Exception ex)
            {
                LogHelper.LogError("CheckRestoreSpaceViewModel: bad space answer: {0}", ex.Message);
                // A broken reply therefore looks like a shortage to HasEnoughSpace and to both
                // events.
                return false;
            }
        }
    }
}

using CommonModel.Models;
using DataMigration.Model;
using DataMigration.Utilities;
using DataMigration.Utilities.Helper;
using DMigration.NamedPipeProtocol;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace DataMigration.ViewModel.USB
{
    /// <summary>The backup folders found on one USB drive.</summary>
    public class RestoreFolderGroup
    {
        public string DriveName { get; set; }

        public ObservableCollection<MigrateFolder> Folders { get; set; } = new ObservableCollection<MigrateFolder>();
    }

    /// <summary>The backup folders on the connected USB drives, grouped by drive.</summary>
    public class RestoreFolderCollection : ObservableCollection<RestoreFolderGroup>
    {
        /// <summary>
        /// The most recently written folder whose backup ran to its end (IfEndBackup 1), or null.
        /// </summary>
        public MigrateFolder GetLatestCompletelyBackupFolder()
        {
            return this.SelectMany(g => g.Folders)
                .Where(f => f.IfEndBackup == 1)
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .FirstOrDefault();
        }
    }

    /// <summary>
    /// The restore folder list of RestoreFolderSelectPage. InitCommand asks the service for the
    /// backup folders on the USB drives (Data_Update_Folders_List_Async); the answer
    /// (MannuallyUpdateMigrateFolderList) fills RestoreFolders and raises
    /// RestoreFoldersUpdateEvent. When the drives change the service pushes a new list
    /// (UpdateMigrateFolderList), which also raises RestoreFoldersUpdateNotifiedEvent so the page
    /// drops its selection. SelectFolderCommand tells the service the folder to restore from.
    /// A singleton.
    /// </summary>
    public class RestoreFoldersSelectViewModel : ViewModelBase
    {
        private static readonly object _lock = new object();
        private static RestoreFoldersSelectViewModel _instance;

        private MigrateFolder _selectedFolder;
        private RelayCommand _initCommand;
        private RelayCommand<MigrateFolder> _selectFolderCommand;

        public static RestoreFoldersSelectViewModel GetInstance()
        {
            lock (_lock)
            {
                return _instance ?? (_instance = new RestoreFoldersSelectViewModel());
            }
        }

        public event Action RestoreFoldersUpdateEvent;
        public event Action RestoreFoldersUpdateNotifiedEvent;

        public RestoreFolderCollection RestoreFolders { get; } = new RestoreFolderCollection();

        public MigrateFolder SelectedFolder
        {
            get { return _selectedFolder; }
            set { Set(() => SelectedFolder, ref _selectedFolder, value); }
        }

        public RelayCommand InitCommand
        {
            get
            {
                return _initCommand ?? (_initCommand = new RelayCommand(() =>
                {
                    SelectedFolder = null;
                    PublicData.Instance.namedPipeClient.OnReceiveMessage -= OnReceiveMessage;
                    PublicData.Instance.namedPipeClient.OnReceiveMessage += OnReceiveMessage;
                    PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.Data_Update_Folders_List_Async);
                }));
            }
        }

        /// <summary>Sends the mode (Restore), then the chosen folder's Guid (Data_Select_User_Folder).</summary>
        public RelayCommand<MigrateFolder> SelectFolderCommand
        {
            get
            {
                return _selectFolderCommand ?? (_selectFolderCommand = new RelayCommand<MigrateFolder>(folder =>
                {
                    if (folder == null)
                    {
                        return;
                    }
                    SelectedFolder = folder;
                    PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.USB_GetRestoreSession, TransferKind.WholeSession);
                    PublicData.Instance.namedPipeClient.SendMessage((int)TransDataType.Data_Select_User_Folder, folder.Guid);
                }));
            }
        }

        private void OnReceiveMessage(int type, object args)
        {
            switch ((TransDataType)type)
            {
                case TransDataType.MannuallyUpdateMigrateFolderList:
                    UpdateFolders(args);
                    RestoreFoldersUpdateEvent?.Invoke();
                    break;
                case TransDataType.UpdateMigrateFolderList:
                    UpdateFolders(args);
                    RestoreFoldersUpdateNotifiedEvent?.Invoke();
                    RestoreFoldersUpdateEvent?.Invoke();
                    break;
            }
        }

        /// <summary>
        /// Rebuilds the groups from the JSON list of MigrateFolder, newest first in each drive, on
        /// the UI thread (the list is bound).
        /// </summary>
        private void UpdateFolders(object args)
        {
            List<MigrateFolder> folders = null;
            try
            {
                folders = args == null ? null : JsonHelper.FromJson<List<MigrateFolder>>(args.ToString());
            }
            catch (Exception ex)
            {
                LogHelper.LogError("RestoreFoldersSelectViewModel: bad folder list: {0}", ex.Message);
            }
            folders = folders ?? new List<MigrateFolder>();

            Action update = () =>
            {
                RestoreFolders.Clear();
                foreach (var drive in folders.GroupBy(f => f.DriveName).OrderBy(g => g.Key))
                {
                    RestoreFolderGroup group = new RestoreFolderGroup { DriveName = drive.Key };
                    foreach (MigrateFolder folder in drive.OrderByDescending(f => f.LastWriteTimeUtc))
                    {
                        group.Folders.Add(folder);
                    }
                    RestoreFolders.Add(group);
                }
                if (SelectedFolder != null && !folders.Any(f => f.Guid == SelectedFolder.Guid))
                {
                    SelectedFolder = null;
                }
            };
            if (Application.Current != null && !Application.Current.Dispatcher.CheckAccess())
            {
                Application.Current.Dispatcher.Invoke(update);
            }
            else
            {
                update();
            }
        }
    }
}

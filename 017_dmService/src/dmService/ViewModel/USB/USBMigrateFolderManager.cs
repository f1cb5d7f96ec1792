/*
 * Keeps the list of backup folders found on attached USB devices and tells the UI when it changes.
 * The singleton subscribes to USBDeviceManager's update event, so every device refresh rebuilds
 * the folder list. Each top-level folder on a device root that has a loadable JSON config becomes
 * a MigrateFolder, and a folder keeps its earlier GUID when its drive and folder names match. The
 * same pass records the first device that was not in the previous device snapshot. After the
 * rebuild, listeners are notified and the list is sent over the named pipe.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using CommonModel.Models;
using DMigration.NamedPipeProtocol;
using DataMigration.Utilities.Helper;
namespace dmService.ViewModel.USB
{
    public class USBMigrateFolderManager
    {
        private static NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        private readonly object _lock = new object();
        private static USBMigrateFolderManager _instance;

        private static readonly object _instance_lock = new object();

        private Dictionary<string, MigrateFolder> _folders = new Dictionary<string, MigrateFolder>();

        /// <summary>
        /// Device snapshot from the previous UpdateFolders, used only to detect newly attached
        /// devices.
        /// </summary>
        List<USBDeviceInfo> usb_list_for_compare = new List<USBDeviceInfo>();

        /// <summary>
        /// First device whose GUID was missing from the previous snapshot; every rebuild resets it
        /// to null, so it stays null when no new device appeared.
        /// </summary>
        public USBDeviceInfo usb_added = new USBDeviceInfo();


        public static USBMigrateFolderManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_instance_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new USBMigrateFolderManager();
                        }
                    }
                }
                return _instance;
            }
        }

        private USBMigrateFolderManager()
        {
            // Removing before adding leaves exactly one subscription of this handler.
            USBDeviceManager.Instance.USBDevicesUpdateEvent -= UpdateFoldersList;
            USBDeviceManager.Instance.USBDevicesUpdateEvent += this.UpdateFoldersList;
        }

        public List<MigrateFolder> FoldersList
        {
            get
            {
                lock (_lock)
                {
                    return _folders.Values.ToList();
                }
            }
        }

        /// <summary>
        /// Folders with no config, or whose config loads as null, are skipped. Any exception, even
        /// from a single folder, discards the whole device's list and returns null.
        /// </summary>
        private List<MigrateFolder> GetFoldersFromUSBDevice(USBDeviceInfo device_info)
        {
            try
            {
                List<MigrateFolder> list = new List<MigrateFolder>();
                foreach (var folder in device_info.RootDirectory.GetDirectories())
                {
                    USBConfigManager configManager = new USBConfigManager(device_info.Name, folder.Name);
                    configManager.LoadUSBJsonConfig();
                    if (configManager.usbJsonConfig != null)
                    {
                        MigrateFolder new_folder = MigrateFolder.FromDirectoryInfo(device_info.Name, folder, configManager.usbJsonConfig.BackupInfomation);
                        list.Add(new_folder);
                    }
                }
                return list;
            }
            catch (Exception ex)
            {
                Logger.Error("Get migrate folers from USB error : {0}", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Rebuilds everything under the lock; folders on devices that are gone drop out because
        /// only the new dictionary is kept.
        /// </summary>
        public void UpdateFolders()
        {
            lock (_lock)
            {
                Dictionary<string, MigrateFolder> dic = new Dictionary<string, MigrateFolder>();

                List<USBDeviceInfo> usbList = USBDeviceManager.Instance.USBList;

                usb_added = null;

                foreach (var usb in usbList)
                {
                    // compare for usb added
                    bool exist = false;
                    foreach (var old_usb in usb_list_for_compare)
                    {
                        if (old_usb.Guid == usb.Guid)
                        {
                            exist = true;
                            break;
                        }
                    }

                    // Only the first new device in USBList order is recorded; any later new
                    // devices in the same pass are not.
                    if (!exist && usb_added == null)
                    {
                        usb_added = usb;
                    }

                    List<MigrateFolder> list = GetFoldersFromUSBDevice(usb);
                    if (list != null)
                    {
                        foreach (var item in list)
                        {
                            string guid = string.Empty;

                            // Matching on drive and folder name, e.g. "E:\" and "Backup1", carries
                            // the old GUID onto the new item, so a lookup by that GUID still works
                            // after a refresh.
                            foreach (var folder in _folders)
                            {
                                if (item.DriveName == folder.Value.DriveName && item.FolderName == folder.Value.FolderName)
                                {
                                    guid = folder.Key;
                                    item.Guid = guid;
                                    break;
                                }
                            }
                            // A folder with no match keeps the GUID that
                            // MigrateFolder.FromDirectoryInfo gave it.
                            if (string.IsNullOrEmpty(guid))
                            {
                                guid = item.Guid;
                            }
                            dic[guid] = item;
                        }
                    }
                }

                this.usb_list_for_compare = usbList;
                _folders = dic;
            }

            // Raised after the lock is released.
            if (this.UpdateFoldersEvent != null)
                this.UpdateFoldersEvent();
        }

        public event Action UpdateFoldersEvent;

        /// <summary>
        /// 更新文件夹列表
        /// </summary>
        public void UpdateFoldersList()
        {
            this.UpdateFolders();

            ServiceMain.namedPipeServerPort.SendMessage(TransDataType.UpdateMigrateFolderList,
                JsonHelper.ToJson(FoldersList), null);
        }

        /// <summary>
        /// 换盘更新文件夹列表
        /// </summary>
        public void MannuallyUpdateFoldersList()
        {
            this.UpdateFolders();

            ServiceMain.namedPipeServerPort.SendMessage(TransDataType.MannuallyUpdateMigrateFolderList,
                JsonHelper.ToJson(FoldersList), null);
        }

        /// <summary>
        /// A null or unknown GUID returns null.
        /// </summary>
        public MigrateFolder GetMigrateFolderByGuid(string guid)
        {
            lock (_lock)
            {
                if (guid != null && _folders.ContainsKey(guid))
                    return _folders[guid];
                else
                    return null;
            }
        }

        /// <summary>
        /// Select Restore Folder
        /// </summary>
        public event Action<MigrateFolder> SelectRestoreFolderEvent;

        /// <summary>
        /// Null folders are ignored; subscribers run synchronously on the caller's thread.
        /// </summary>
        public void SelectRestoreFolder(MigrateFolder folder)
        {
            if (folder != null)
            {
                if (this.SelectRestoreFolderEvent != null)
                    this.SelectRestoreFolderEvent(folder);
            }
        }
    }
}

/*
 * Turns a migration request from the UI into a transfer job. It keeps the settings choice from the
 * last USBSetMigrateSettings message and the ID-to-item map handed over by
 * USBLoadLocalFilesHandle. On USBBeginMigrate it resolves the requested IDs against that map, puts
 * a captured settings file first when settings were chosen, and sets each item's destination path
 * by category. It then passes the list and the settings to USBTransferProgressHandle. The map must
 * arrive before a migration starts, or the job list is empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using CommonModel.Models;
using DataMigration.Utilities.Helper;
using DMigration.NamedPipeProtocol;
using NLog;
using DataMigration.Utilities;
using MigrationTool.Transfer;
using DataMigration;
using MigrationTool.Transfer.Core;
using dmService.helper;

namespace dmService.ViewModel.USB
{
    /// <summary>
    /// 迁移命令处理类
    /// </summary>
    public class USBMigrateHandle : HandlerBase
    {
        /// <summary>
        /// Keeps its last value until another settings message arrives, so it also applies to later
        /// migrations.
        /// </summary>
        private SettingsType settings = SettingsType.None;

        /// <summary>
        /// Set only by USBLoadLocalFilesHandle; null until a load has finished.
        /// </summary>
        private Dictionary<string, FileItem> m_fileitemMap;

        public USBMigrateHandle(string id = "USBMigrateHandle") 
            : base(id)
        {

        }

        /// <summary>
        /// Message types other than the two below are ignored, and any exception is logged instead
        /// of reaching the caller.
        /// </summary>
        public override void Invoke(TransDataType messageType, object args)
        {
            try
            {
                switch (messageType)
                {
                    case TransDataType.USBSetMigrateSettings:
                        // get settings parameter
                        this.settings = JsonHelper.FromJson<SettingsType>(args as string);
                        break;
                    case TransDataType.USBBeginMigrate:
                        // backup files or settings
                        this.BeginMigrate(args);
                        break;
                }
            }
            catch (Exception ex)
            {
                DataMigration.Utilities.LogHelper.Logger.Error("USBMigrateHandle:Invoke Exception: {0}", ex.Message);
            }
        }

        /// <summary>
        /// backup files or settings
        /// </summary>
        /// <param name="args"></param>
        void BeginMigrate(object args)
        {
            // args is a JSON array of item IDs; nothing is sent when it is null or empty and no
            // settings were chosen.
            List<string> itemList = JsonHelper.FromJson<List<string>>(args as string);
            if ((itemList == null || itemList.Count == 0) && this.settings == SettingsType.None)
            {
                return;
            }

            List<FileItem> fileList = this.GetCheckedFileList(itemList);

            // Rewrites DstPath on every item, the settings item included, from its category and
            // source path.
            UpdatePath(fileList);

            this.SendMsgToHandle("USBTransferProgressHandle", new object[] { fileList, settings });
        }

        private void UpdatePath(List<FileItem> files)
        {
            foreach (FileItem file in files)
            {
                file.DstPath = USBPathHelper.GetRelativePath(file.CategoryType, file.SrcPath);
            }
        }

        public override void ReceivedFromHandle(string handleID, params object[] obj)
        {
            if (handleID == "USBLoadLocalFilesHandle")
            {
                // get the fileitem map
                this.m_fileitemMap = obj[0] as Dictionary<string, FileItem>;
            }
        }

        /// <summary>
        /// Returns an empty list whenever the map is missing or empty, even if settings were
        /// requested. Otherwise the settings item comes first, followed by the requested items in
        /// ID order; unknown IDs are logged and skipped.
        /// </summary>
        private List<FileItem> GetCheckedFileList(List<string> itemIds)
        {
            List<FileItem> fileList = new List<FileItem>();
            if (this.m_fileitemMap == null || this.m_fileitemMap.Count == 0)
            {
                return fileList;
            }

            if (this.settings != SettingsType.None)
            {
                // add settings fileitem to fileitemlist
                FileItem fileItem = this.GetSettingsFileItem();
                if (fileItem != null)
                {
                    fileList.Add(fileItem);
                }
            }

            // A null ID list still allows a settings-only migration.
            if (itemIds == null)
                return fileList;

            foreach (string id in itemIds)
            {
                if (!this.m_fileitemMap.ContainsKey(id))
                {
                    DataMigration.Utilities.LogHelper.Logger.Error("USBMigrateHandle:GetCheckedItemList can not find the item id");
                }
                else
                {
                    FileItem fileItem = this.m_fileitemMap[id];

                    fileList.Add(fileItem);
                }
            }
            return fileList;
        }

        /// <summary>
        /// Captures all settings to a file and describes it as one Settings item. Returns null if
        /// the file cannot be found or capture throws, and the migration then goes ahead without
        /// settings.
        /// </summary>
        FileItem GetSettingsFileItem()
        {
            try
            {
                FileItem fileItem = new FileItem("settings");
                string settingFile = MigrationManagerCaller.Instance().CaptureForUSB(SettingsType.All);
                WIN32_FIND_DATA itemData;
                if (!CoreLongPathHelper.FindFile(settingFile, out itemData))
                {
                    // If the captured file cannot be found, no settings item is added to the
                    // transfer.
                    DataMigration.Utilities.LogHelper.Logger.Error("USBMigrateHandle:GetSettingsFileItem can not find the settings file");
                    return null;
                }
                fileItem.Name = itemData.cFileName;
                fileItem.SrcPath = settingFile;
                fileItem.CategoryType = CoreCategoryType.Settings;
                fileItem.Type = CoreItemType.File;
                fileItem.LastWriteTime = CoreLongPathHelper.FileTimeToDateTime(itemData.ftLastWriteTime);
                // The size combines the high and low halves from the Win32 find data.
                fileItem.Size = (CoreLongPathHelper.MakeLong(itemData.nFileSizeHigh, itemData.nFileSizeLow));
                return fileItem;
            }
            catch (Exception ex)
            {
                DataMigration.Utilities.LogHelper.Logger.Error("USBMigrateHandle:GetSettingsFileItem Exception: {0}", ex.Message);
                return null;
            }
        }
    }
}

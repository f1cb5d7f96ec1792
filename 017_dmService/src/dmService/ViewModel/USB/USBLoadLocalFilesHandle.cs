/*
 * Handles the local-file-loading messages for USB backup. A load request runs LocalFileLoader on a
 * low-priority background thread. When the load is done, the thread hands the loader's ID-to-item
 * map to USBMigrateHandle, then sends the settings total size, the per-item settings sizes and the
 * root tree to the UI over the named pipe, in that order. While a load runs, a count request reads
 * the loader's static item counter. An abort request stops every load thread this handler has
 * started.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using DMigration.NamedPipeProtocol;
using DataMigration;
using DataMigration.Utilities;
using DataMigration.Utilities.Helper;
using MigrationTool.Transfer.Core;

namespace dmService.ViewModel.USB
{
    /// <summary>
    /// Load Local Files命令处理类
    /// </summary>
    public class USBLoadLocalFilesHandle : HandlerBase
    {
        /// <summary>
        /// Every load thread this handler started; entries stay until an abort request clears the
        /// list.
        /// </summary>
        private List<Thread> m_listThreads;

        public USBLoadLocalFilesHandle(string id = "USBLoadLocalFilesHandle") 
            : base(id)
        {
            m_listThreads = new List<Thread>();
        }

        public override void Invoke(TransDataType messageType, object args)
        {
            switch (messageType)
            {
                case TransDataType.USBLoadLocalFiles:
                    // load local files
                    Thread td = new Thread(new ThreadStart(delegate
                    {
                        try
                        {
                            LogHelper.Logger.Info("load local files begin");
                            // A fresh loader for each request; its map and roots are used only
                            // after LoadData returns, so what is sent below is the finished
                            // result.
                            LocalFileLoader loader = new LocalFileLoader();
                            loader.LoadData();
                            // Next the map goes to USBMigrateHandle, which later resolves the item
                            // IDs chosen in the UI against it when a migration begins.
                            LogHelper.Logger.Info("load local files end");

                            // send the fileItemMap to handle
                            this.SendMsgToHandle("USBMigrateHandle", new object[] { loader.FileItemMap });
                            LogHelper.Logger.Info("send local files to UI");

                            // calculate total size
                            var setTotalSize = GetSettingsSize();
                            // GetSettingsSize returns 0 when the captured settings file is missing
                            // or capture throws, so the remaining messages are still sent.
                            ServiceMain.namedPipeServerPort.SendMessage(TransDataType.USBGetLocalFilesTotalSize, setTotalSize, null);

                            var singleSettingsSize = GetSettingsSizeSingle();
                            ServiceMain.namedPipeServerPort.SendMessage(TransDataType.USBGetSingleSettingsSize, singleSettingsSize, null);

                            // send the root item to UI
                            ServiceMain.namedPipeServerPort.SendMessage(TransDataType.USBGetLocalFilesResponse, loader.Roots, null);
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Logger.Error("USBLoadLocalFilesHandle:Invoke Exception: {0}", ex.Message);
                        }
                    }));
                    // Background, so a running scan does not keep the process alive; lowest
                    // priority, so the scan gives way to other threads.
                    td.IsBackground = true;
                    td.Priority = ThreadPriority.Lowest;
                    m_listThreads.Add(td);
                    td.Start();
                    break;
                case TransDataType.USBGetLocalFilesLoadedCount:
                    // startup loading items
                    try
                    {
                        // Reads the static counter that LocalFileLoader updates during a scan, so
                        // the UI can show progress while the load thread runs; it reads 0 right
                        // after a new load starts.
                        ServiceMain.namedPipeServerPort.SendMessage(TransDataType.USBGetLocalFilesLoadedCountResponse, LocalFileLoader.m_LoadItemCount, null);
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Logger.Error("USBGetLoadInfoRequestHandle:Invoke Exception: {0}", ex.Message);
                    }
                    break;

                case TransDataType.AbortUSBLoadLocalFiles:
                    // stop all threads
                    try
                    {
                        // Abort is called on each recorded thread, including threads that have
                        // already finished, and then the list is emptied.
                        foreach (var thread in m_listThreads)
                        {
                            thread.Abort();
                        }
                        m_listThreads.Clear();
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Logger.Error("AbortUSBLoadLocalFiles:Invoke Exception: {0}", ex.Message);
                    }
                    break;
                default:
                    break;
            }
        }

        // 获取设置总大小
        long GetSettingsSize()
        {
            WIN32_FIND_DATA lpFileData;
            try
            {
                string settingFile = MigrationManagerCaller.Instance().CaptureForUSB(SettingsType.All);
                if (!CoreLongPathHelper.FindFile(settingFile, out lpFileData))
                {
                    return 0;
                }
                return CoreLongPathHelper.MakeLong(lpFileData.nFileSizeHigh, lpFileData.nFileSizeLow);
            }
            catch (Exception ex)
            {
                DataMigration.Utilities.LogHelper.Logger.Error("USBLoadLocalFilesHandle:GetSettingsSize Exception: {0}", ex.Message);
                return 0;
            }
        }


        // 获取单项设置大小
        List<long> GetSettingsSizeSingle()
        {
            List<CoreItemInfo> m_singleSettingsList = new List<CoreItemInfo>();
            List<long> result = new List<long>();
            MigrationManagerCaller.Instance().GetSingleSettingsSize(DMigration.NamedPipeProtocol.SettingsType.All, ref result);

            return result;
        }
    }
}

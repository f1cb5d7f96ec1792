/*
 * Handles the report screen's retry and clear commands. It keeps the file list from the latest
 * USBTransferReport sent by USBTransferProgressHandle and forwards each report to the UI as
 * TransferProgress. A retry picks items from that list and sends them back to the transfer handle,
 * and a clear resets their transfer state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using CommonModel.Models;
using DataMigration.Utilities.Helper;
using DMigration.NamedPipeProtocol;
using NLog;
using DataMigration.Utilities;

namespace dmService.ViewModel.USB
{
    public class USBReportHandle : HandlerBase
    {
        /// <summary>
        /// File list from the latest report; null until a report arrives, so retry and clear do
        /// nothing before then.
        /// </summary>
        private List<FileItem> m_files;

        public USBReportHandle(string id = "USBReportHandle")
            : base(id)
        {

        }

        public override void Invoke(TransDataType messageType, object args)
        {
            try
            {
                // 处理命令
                switch (messageType)
                {
                    case TransDataType.USBRetry:
                        this.Retry(args);
                        break;
                    case TransDataType.USBClear:
                        this.CleanFileStatus();
                        break;
                }
            }
            catch (Exception ex)
            {
                DataMigration.Utilities.LogHelper.Logger.Error("USBReportHandle:Invoke Exception: {0}", ex.Message);
            }
        }

        /// <summary>
        /// retry failed files or settings
        /// </summary>
        /// <param name="args"></param>
        private void Retry(object args)
        {
            // args is a JSON array of item IDs; a null or empty list ends the retry, even when a
            // settings item has failed.
            List<string> itemList = JsonHelper.FromJson<List<string>>(args as string);
            if (itemList == null || itemList.Count == 0)
            {
                return;
            }

            List<FileItem> fileList = this.GetRetryFileList(itemList);

            // Only the file list is sent, without a settings value.
            this.SendMsgToHandle("USBTransferProgressHandle", new object[] { fileList });
        }

        /// <summary>
        /// Resets the session, destination, error and progress fields in place on every item of the
        /// last report.
        /// </summary>
        private void CleanFileStatus()
        {
            if (m_files == null)
            {
                return;
            }

            foreach (FileItem item in m_files)
            {
                item.SessionId = "";
                item.DstPath = "";
                item.ErrorType = USBFileErrorType.None;
                item.ErrorMsg = "";
                item.FileStatus = USBFileStatus.Normal;
                item.TransferredSize = 0;
            }
        }

        public override void ReceivedFromHandle(string handleID, params object[] obj)
        {
            if (handleID == "USBTransferProgressHandle")
            {
                USBTransferReport report = obj[0] as USBTransferReport;
                // Messages from other handles, or messages without a report, are ignored.
                if (report == null)
                {
                    return;
                }
                this.m_files = report.Files;
                ServiceMain.namedPipeServerPort.SendMessage(TransDataType.TransferProgress, report, null);
            }
        }

        /// <summary>
        /// An item is retried when its ID was requested, or when it is a failed Settings item even
        /// if it was not requested; each chosen item is set back to Normal before it is sent.
        /// </summary>
        private List<FileItem> GetRetryFileList(List<string> itemIds)
        {
            List<FileItem> fileList = new List<FileItem>();
            if (this.m_files == null || this.m_files.Count == 0)
            {
                return fileList;
            }

            foreach (var item in this.m_files)
            {
                if (itemIds.Contains(item.ID) || (item.CategoryType == CoreCategoryType.Settings && item.FileStatus == USBFileStatus.Failed))
                {
                    item.FileStatus = USBFileStatus.Normal;
                    fileList.Add(item);
                }
            }

            return fileList;
        }
    }
}

/*
 * Keeps, in one eagerly created instance, the TransferToolHelper built from the last backup
 * session, so a recover session can be prepared in steps. ToCoreItemInfo must run first.
 * GetCategoryTopItemInfo and CoreItemInfoList read from the helper it creates.
 * OnRemoteReadyForRecoverSession copies the remote IDs into that helper, starts the session and
 * then clears the helper.
 */
using DataMigration.NamedPipeProtocol;
using DataMigration.Model;
using MigrationTool.Transfer;
using MigrationTool.Transfer.Core;
using MigrationTool.Transfer.Helper;
using MigrationTool.Transfer.Channels.UnsecureProtocol;
using System;
using System.Collections.Generic;

namespace dmService.helper
{
    class RecoverSessionHelper
    {
        private static RecoverSessionHelper instance = new RecoverSessionHelper();
        private TransferToolHelper transferToolHelper;

        public static RecoverSessionHelper Instance
        {
            get
            {
                return RecoverSessionHelper.instance;
            }
        }

        /// <summary>
        /// Returns null when there is no last backup session or no item groups, and leaves any
        /// earlier helper in place. Otherwise it replaces the helper.
        /// </summary>
        public List<CoreItemInfo> ToCoreItemInfo(CoreContext coreContext, Dictionary<string, List<ItemContent>> itemListGroup)
        {
            BackupSessionInfo backupSessionInfo = PublicData.Instance.LastBackupSession;
            if (null == backupSessionInfo || null == itemListGroup)
            {
                return null;
            }
            string extraInfo = backupSessionInfo.SessionExtraInfo;
            transferToolHelper = new TransferToolHelper(coreContext, extraInfo, itemListGroup);
            return transferToolHelper.CoreItemList;
        }

        /// <summary>
        /// Throws if ToCoreItemInfo has not built a helper, or after OnRemoteReadyForRecoverSession
        /// has cleared it.
        /// </summary>
        public List<TemporarySessionParam> GetCategoryTopItemInfo()
        {
            if(null == transferToolHelper)
            {
                throw new Exception("RecoverSessionHelper not init");
            }
            return transferToolHelper.GetCategoryTopItemInfo();
        }

        public List<CoreItemInfo> CoreItemInfoList
        {
            get
            {
                if(null == transferToolHelper)
                {
                    return null;
                }
                return transferToolHelper.CoreItemList;
            }
        }


        /// <summary>
        /// Entries whose key appears in topItemIdMap take the mapped ID, and others keep theirs.
        /// The helper is then cleared, so this must follow ToCoreItemInfo and runs once per helper.
        /// </summary>
        public void OnRemoteReadyForRecoverSession(CoreContext context, Dictionary<string, string> topItemIdMap)
        {
            foreach (KeyValuePair<string, CoreItemInfo> entry in transferToolHelper.CoreItemInfoMap)
            {
                if (topItemIdMap.ContainsKey(entry.Key))
                {
                    entry.Value.ID = topItemIdMap[entry.Key];
                }
            }
            context.CreateRecoverFolderMessageSession(transferToolHelper.OriginalSessionId, transferToolHelper.CoreItemList);
            transferToolHelper = null;
        }
    }
}

using System.Collections.Generic;
using System.Linq;
using DataMigration.Utilities.Helper;
using DMigration.NamedPipeProtocol;
using MigrationTool.Transfer.Channels.UnsecureProtocol;
using MigrationTool.Transfer.Core;

namespace MigrationTool.Transfer.Helper
{
    /// <summary>
    /// Rebuilds the top items of a saved session on the new PC: the session header (the folder
    /// messages by ID, as SessionExtraInfo) with the item lists saved under each folder's ID,
    /// the same way a folder message that arrives whole becomes a received item.
    /// </summary>
    public class TransferToolHelper
    {
        private readonly Dictionary<string, FolderMessageContent> headers;

        public List<CoreItemInfo> CoreItemList { get; private set; }

        /// <summary>The rebuilt top items by their path on the old PC.</summary>
        public Dictionary<string, CoreItemInfo> CoreItemInfoMap { get; private set; }

        public string OriginalSessionId { get; private set; }

        public TransferToolHelper(CoreContext context, string extraInfo, Dictionary<string, List<ItemContent>> itemListGroup)
        {
            headers = JsonHelper.FromJson<Dictionary<string, FolderMessageContent>>(extraInfo) ?? new Dictionary<string, FolderMessageContent>();
            CoreItemList = new List<CoreItemInfo>();
            CoreItemInfoMap = new Dictionary<string, CoreItemInfo>();
            foreach (var header in headers.Values)
            {
                List<ItemContent> items;
                itemListGroup.TryGetValue(header.ID, out items);
                header.Itemlist = items;
                header.ToItemContentTree(true);
                CoreDirectoryInfo item = header.ToCoreDirectoryInfo(context);
                item.ShareType = CoreShareType.Receive;
                CoreItemList.Add(item);
                CoreItemInfoMap[header.Collection.Path] = item;
                OriginalSessionId = header.SessionID;
            }
        }

        public List<TemporarySessionParam> GetCategoryTopItemInfo()
        {
            return headers.Values.Select(header => new TemporarySessionParam
            {
                SessionId = OriginalSessionId,
                TopItemCategory = header.Category,
                TopItemPath = header.Collection.Path,
            }).ToList();
        }
    }
}

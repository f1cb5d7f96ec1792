namespace MigrationTool.Transfer.Core
{
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// One batch of items sent to, or received from, a peer. It is complete when as many top
    /// items were added as its capacity says.
    /// </summary>
    public class CoreSession
    {
        private readonly List<CoreItemInfo> topItems = new List<CoreItemInfo>();
        private readonly Dictionary<string, CoreFileInfo> compressionItems = new Dictionary<string, CoreFileInfo>();

        public CoreSession(CoreContext context, string id, int capacity)
        {
            Context = context;
            ID = id;
            Capacity = capacity;
            FolderAssembleHelper = new FolderMessageAssembleHelper();
        }

        public CoreContext Context { get; private set; }

        public string ID { get; private set; }

        public int Capacity { get; private set; }

        public FolderMessageAssembleHelper FolderAssembleHelper { get; private set; }

        public int ItemsCount
        {
            get { lock (topItems) { return topItems.Count; } }
        }

        public IEnumerable<CoreItemInfo> TopItems
        {
            get { lock (topItems) { return topItems.ToList(); } }
        }

        /// <summary>
        /// The least advanced state of its top items (Idle while it has none).
        /// </summary>
        public CoreItemStatus Status
        {
            get
            {
                var items = TopItems.ToList();
                return items.Count == 0 ? CoreItemStatus.Idle : items.Min(item => item.Status);
            }
        }

        /// <summary>
        /// Every file of the session, folders' files included, in the order they are sent.
        /// </summary>
        public IEnumerable<CoreFileInfo> Files
        {
            get { return TopItems.SelectMany(FilesOf); }
        }

        private static IEnumerable<CoreFileInfo> FilesOf(CoreItemInfo item)
        {
            var folder = item as CoreDirectoryInfo;
            if (folder == null)
            {
                return new[] { (CoreFileInfo)item };
            }
            return folder.Children.SelectMany(FilesOf);
        }

        public void AddTopItem(CoreItemInfo item)
        {
            if (item.Session == null)
            {
                item.UpdateWholeTreeSession(this);
            }
            lock (topItems)
            {
                topItems.Add(item);
            }
        }

        public void AddCompressionItem(CoreFileInfo item)
        {
            lock (compressionItems)
            {
                compressionItems[item.ID] = item;
            }
        }

        public CoreItemInfo GetTopItemByID(string id)
        {
            lock (topItems)
            {
                return topItems.FirstOrDefault(item => item.ID == id);
            }
        }

        public CoreItemInfo GetCompressionItemByID(string id)
        {
            lock (compressionItems)
            {
                CoreFileInfo item;
                return compressionItems.TryGetValue(id, out item) ? item : null;
            }
        }
    }
}

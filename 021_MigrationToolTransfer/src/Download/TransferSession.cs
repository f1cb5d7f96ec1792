/*
 * Tracks one transfer session: three synchronized priority queues of items to download, a
 * dictionary of small files sent to compression, and the top-level items whose state decides when
 * the session is finished. AnalyzeSessionTask walks an item tree and routes each item that is not
 * yet done, by type and size. Callers peek the highest-priority task and later pop that same item
 * by reference. Cancel stops further analysis and cancels the compression helper.
 */
using MigrationTool.Transfer.Core;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace MigrationTool.Transfer.Download
{
    public class TransferSession
    {
        /// <summary>
        /// 文件移动的高优先级任务队列
        /// </summary>
        private Queue mHighProvityTask;

        /// <summary>
        /// 文件移动的优先级任务队列
        /// </summary>
        private Queue mNormalProvityTask;

        /// <summary>
        /// 文件移动的低优先级任务队列
        /// </summary>
        private Queue mLowProvityTask;
        /// <summary>
        /// Top-level items of the session. IsSessionFinish depends only on these items, not on the
        /// queues.
        /// </summary>
        private List<CoreItemInfo> TopItems;

        public TransferSession(string sessionId, SessionType sessionType)
        {
            SessionId = sessionId;
            IsCancel = false;
            mHighProvityTask = Queue.Synchronized(new Queue());
            mNormalProvityTask = Queue.Synchronized(new Queue());
            mLowProvityTask = Queue.Synchronized(new Queue());
            CompressionItemDic = new Dictionary<string, CoreItemInfo>();
            TopItems = new List<CoreItemInfo>();
            this.SessionType = sessionType;

        }

        #region properties

        public string SessionId { get; private set; }
        public bool IsCancel { get; private set; }

        public bool IsSessionFinish
        {
            get
            {
                // All returns true for an empty list, so a session with no top items counts as
                // finished.
                return TopItems.All(item => { return item.IsTransferred(); });
            }
        }
        /// <summary>
        /// Small files keyed by item ID. Adding the same ID twice throws.
        /// </summary>
        public Dictionary<string, CoreItemInfo> CompressionItemDic { get; private set; }


        /// <summary>
        /// 和传入文件压缩包相关的属性，包括压缩包的压缩信息和压缩文件的jsonstring和最后的文件路径 
        /// </summary>
        internal InCommingCompressionHelper CompressionHelper { get; set; }

        public SessionType SessionType
        { get; private set; }

        #endregion properties



        /// <summary>
        /// Looks in the high, then normal, then low queue and returns the head of the first one
        /// that has items, without removing it. Returns null when all three are empty.
        /// </summary>
        public CoreItemInfo PeekTask()
        {
            object item = mHighProvityTask.Count > 0 ? mHighProvityTask.Peek() : null;
            if (null == item)
            {
                item = mNormalProvityTask.Count > 0 ? mNormalProvityTask.Peek() : null;
            }
            if (null == item)
            {
                item = mLowProvityTask.Count > 0 ? mLowProvityTask.Peek() : null;
            }

            return item as CoreItemInfo;
        }

        /// <summary>
        /// 从优先级队列里面移除item，如果任务取走成功，从头里面移除
        /// </summary>
        /// <param name="item"></param>
        public void PopTask(CoreItemInfo item)
        {
            // Removes the item only when it is the head of a queue, compared by reference. The
            // normal queue is checked first, then high, then low. An item at no head is left in
            // place silently.
            object removeItem = mNormalProvityTask.Count > 0 ? mNormalProvityTask.Peek() : null;
            if (removeItem != null && removeItem == item)
            {
                mNormalProvityTask.Dequeue();
                return;

            }
            removeItem = mHighProvityTask.Count > 0 ? mHighProvityTask.Peek() : null;
            if (removeItem != null && removeItem == item)
            {
                mHighProvityTask.Dequeue();
                return;

            }
            removeItem = mLowProvityTask.Count > 0 ? mLowProvityTask.Peek() : null;
            if (removeItem != null && removeItem == item)
            {
                mLowProvityTask.Dequeue();
                return;

            }

        }

        /// <summary>
        /// 把要进行压缩处理的文件放在一个列表里面
        /// </summary>
        /// <param name="item"></param>
        public void AddCompressionTask(CoreItemInfo item)
        {
            // Dictionary.Add throws if an item with the same ID is already registered.
            CompressionItemDic.Add(item.ID, item);
        }



        /// <summary>
        /// add a new task to session
        /// </summary>
        /// <param name="item"></param>
        public void AddTask(CoreItemInfo item, DownloadPriority priority)
        {
            // The status is set to Pending before the priority is checked, so an unsupported
            // priority throws after the item is already marked.
            item.Status = CoreItemStatus.Pending;
            switch (priority)
            {
                case DownloadPriority.High:
                    mHighProvityTask.Enqueue(item);
                    break;
                case DownloadPriority.Normal:
                    mNormalProvityTask.Enqueue(item);
                    break;
                case DownloadPriority.Low:
                    mLowProvityTask.Enqueue(item);
                    break;
                default:
                    throw new Exception("Not support priority");
            }
        }

        /// <summary>
        /// Searches the whole low queue with Equals, so its cost grows with the queue length.
        /// </summary>
        public bool IsInLowQueue(CoreItemInfo item)
        {
            return mLowProvityTask.Contains(item) ;
        }


        public void AddTopItem(CoreItemInfo item)
        {
            TopItems.Add(item);
        }
        /// <summary>
        /// Routes items recursively. Files already downloaded or transferred are skipped. Files
        /// under 5 MiB (5 &lt;&lt; 20 = 5242880 bytes) go to compression, so 4000000 bytes goes
        /// there while 6000000 bytes goes to the normal queue. A directory with no children is
        /// queued itself, and each child is analysed.
        /// </summary>
        public void AnalyzeSessionTask(CoreItemInfo item)
        {
            if(IsCancel)
            {
                return;
            }
            CoreDirectoryInfo dir = item as CoreDirectoryInfo;
            if (dir == null)
            {
                if (item.IsDownloaded() || item.IsTransferred())
                {
                    return;
                }

                if (item.Length < (5 << 20))
                {
                    AddCompressionTask(item);
                    return;
                }
                AddTask(item, DownloadPriority.Normal);
                return;
            }

            if (dir.Children == null || dir.Children.Count() == 0)
            {
                if (item.IsDownloaded() || item.IsTransferred())
                {
                    return;
                }
                AddTask(dir, DownloadPriority.Normal);
            }
            // A null child list ends the walk here; an empty list just gives an empty loop.
            if (dir.Children == null)
            {
                return;
            }
            foreach (var child in dir.Children)
            {
                AnalyzeSessionTask(child);
            }
        }
        /// <summary>
        /// Only blocks future AnalyzeSessionTask calls; tasks already queued stay in their queues.
        /// </summary>
        public void Cancel()
        {
            IsCancel = true;
            CompressionHelper?.Cancel();
        }
    }
}

/*
 * Reassembles fragmented folder messages, keyed by ID. The first fragment for an ID is stored as
 * it is and becomes the accumulator. Each later fragment adds its items to it and increments
 * ReceiveCount. The final fragment copies across its FragmentCount, so once everything has arrived
 * the two counts are equal. For example, three fragments from SendInSmallFragement end with
 * ReceiveCount 3 and FragmentCount 3. Fragments may arrive in any order. No locking is done.
 */
using MigrationTool.Transfer.Channels.UnsecureProtocol;
using System.Collections.Generic;
using System.Linq;

namespace MigrationTool.Transfer.Core
{
    public class FolderMessageAssembleHelper
    {   
        public FolderMessageContent AddPortion(string id, FolderMessageContent fragment)
        {
            if (mPortionCache.ContainsKey(id))
            {
                FolderMessageContent original = mPortionCache[id];
                // The stored first fragment must have a non-null Itemlist. Items are appended in
                // arrival order.
                original.Itemlist.AddRange(fragment.Itemlist);
                original.ReceiveCount += 1;
                if (fragment.FragmentEnd == true)
                {
                    original.FragmentCount = fragment.FragmentCount;
                    original.FragmentEnd = fragment.FragmentEnd;
                }

                return original;
            }
            else
            {
                return mPortionCache[id] = fragment;
            }
        }

        /// <summary>
        /// Hands over every accumulator, finished or not, and empties the cache so that later
        /// fragments with the same IDs start over.
        /// </summary>
        public List<FolderMessageContent> DetachCache()
        {
            List<FolderMessageContent> result = mPortionCache.Values.ToList();
            mPortionCache.Clear();
            return result;
        }

        public int FragmentCacheSize
        {
            get
            {
                return mPortionCache.Count;
            }
        }
        readonly Dictionary<string, FolderMessageContent> mPortionCache = new Dictionary<string, FolderMessageContent>();
    }
}

/*
 * Keeps the list of active sessions. Every operation locks the list, so adds, removals, lookups
 * and resets from different threads run one at a time. Lookups by ID scan the list and return the
 * first match, or null. Item lookups are handed to CoreSessionExtension while the lock is held.
 */
using System;
using System.Collections.Generic;

namespace MigrationTool.Transfer.Core
{
    public class CoreSessionListHelper
    {
        public CoreSessionListHelper()
        {
            mSessions = new List<CoreSession>();
        }

        IList<CoreSession> mSessions { get; set; }

        public void Reset()
        {
            lock (mSessions)
            {
                mSessions.Clear();
                // Forces a full garbage collection while still holding the lock, so other callers
                // wait until it finishes.
                GC.Collect();
            }
        }

        public void Add(CoreSession coreSession)
        {
            lock (mSessions)
            {
                // Duplicates are not checked, so the same session can be added twice.
                mSessions.Add(coreSession);
            }
        }

        public bool Remove(CoreSession coreSession)
        {
            lock (mSessions)
            {
                // Removes one occurrence only. Returns false when the session was not in the list.
                return mSessions.Remove(coreSession);
            }
        }

        public CoreSession GetSession(string id)
        {
            lock (mSessions)
            {
                foreach (var session in mSessions)
                {
                    // IDs are compared with ordinal string equality. If two sessions share an ID,
                    // the one added first is returned.
                    if (session.ID == id)
                    {
                        return session;
                    }
                }
                return null;
            }
        }

        public CoreItemInfo GetTopItemByID(string id)
        {
            lock (mSessions)
            {
                return Helper.CoreSessionExtension.GetTopItemByID(mSessions, id);
            }
        }

        public CoreItemInfo GetCompressionItemByID(string id)
        {
            lock (mSessions)
            {
                return Helper.CoreSessionExtension.GetCompressionItemByID(mSessions, id);
            }
        }
    }
}

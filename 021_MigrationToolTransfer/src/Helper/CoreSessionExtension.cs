/*
 * Searches sessions in list order and returns the first non-null item that a session's own lookup
 * finds for the ID, or null when none matches. Lazy evaluation stops at the first hit.
 */
using System.Collections.Generic;
using System.Linq;
using MigrationTool.Transfer.Core;

namespace MigrationTool.Transfer.Helper
{
    internal static class CoreSessionExtension
    {
        public static CoreItemInfo GetTopItemByID(
            this IList<CoreSession> sessions, string id)
        {
            return sessions.Select(session => session.GetTopItemByID(id))
                .FirstOrDefault(item => item != null);
        }

        public static CoreItemInfo GetCompressionItemByID(
            this IList<CoreSession> sessions, string id)
        {
            return sessions.Select(session => session.GetCompressionItemByID(id))
                .FirstOrDefault(item => item != null);
        }
    }
}

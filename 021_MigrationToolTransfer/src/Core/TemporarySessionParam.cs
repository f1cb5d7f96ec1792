using DMigration.NamedPipeProtocol;

namespace MigrationTool.Transfer.Core
{
    /// <summary>
    /// One top item of a session to recover, as the new PC asks the old PC for it: the old PC finds
    /// the item by its path in its own capture of that category.
    /// </summary>
    public class TemporarySessionParam
    {
        public string SessionId { get; set; }

        public CoreCategoryType TopItemCategory { get; set; }

        /// <summary>The item's path on the old PC.</summary>
        public string TopItemPath { get; set; }
    }
}

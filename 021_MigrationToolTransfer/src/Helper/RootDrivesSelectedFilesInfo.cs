/*
 * Carries one selected item's ID, size, category, full name and the length of its category path.
 */
using DMigration.NamedPipeProtocol;

namespace MigrationTool.Transfer.Helper
{
    public class RootDrivesSelectedFilesInfo
    {
        public string ID { get; set; }
        public long Size { get; set; }
        public CoreCategoryType CategoryType { get; set; }

        public int CategoryPathLength { get; set; }
        public string FullName { get; set; }
    }
}

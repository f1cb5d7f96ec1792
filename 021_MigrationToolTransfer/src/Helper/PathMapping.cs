/*
 * Pairs an original root directory with the new path it maps to; both default to empty strings,
 * not null.
 */
namespace MigrationTool.Transfer.Helper
{
    public class PathMapping
    {
        string originalPathRoot = string.Empty;   //原始路径的根目录

        public string OriginalPathRoot
        {
            get { return originalPathRoot; }
            set { originalPathRoot = value; }
        }
        string newPath = string.Empty;

        public string NewPath
        {
            get { return newPath; }
            set { newPath = value; }
        }
    }
}

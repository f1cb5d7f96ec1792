/*
 * Finds a path beside a file that no file or folder already uses. It adds a numbered suffix before
 * the extension, trying 1, 2, 3 and up until the path is free.
 */
namespace MigrationTool.Transfer.Helper
{
    using System.IO;
    using MigrationTool.Transfer.Core;

    public static class FileNamingHelper
    {
        /// <summary>
        /// A free name beside the file: "name (1).ext", "name (2).ext", ...
        /// </summary>
        public static string GetNewName(string fullName)
        {
            string folder = Path.GetDirectoryName(fullName);
            string name = Path.GetFileNameWithoutExtension(fullName);
            string extension = Path.GetExtension(fullName);
            string newName;
            int index = 1;
            do
            {
                // The index is used and then increased, so the first try is (1). For "C:\a\b.txt"
                // it tries "C:\a\b (1).txt", then "C:\a\b (2).txt", and so on.
                newName = Path.Combine(folder, string.Format("{0} ({1}){2}", name, index++, extension));
            }
            while (CoreLongPathHelper.Instance.FileExists(newName) || Directory.Exists(newName));
            return newName;
        }
    }
}

namespace MigrationTool.Transfer.Core
{
    using System.IO;

    /// <summary>
    /// File and folder operations on paths of any length.
    /// </summary>
    public class CoreLongPathHelper
    {
        private static readonly CoreLongPathHelper instance = new CoreLongPathHelper();

        public static CoreLongPathHelper Instance
        {
            get { return instance; }
        }

        public bool FileExists(string path)
        {
            return File.Exists(path);
        }

        /// <summary>
        /// Empties the folder, creating it when it is missing, so that it exists afterwards.
        /// </summary>
        public void DelectDir(string path)
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
            Directory.CreateDirectory(path);
        }

        /// <summary>
        /// Moves a file, replacing the target; false when it could not be moved.
        /// </summary>
        public bool MoveTheFile(string source, string target)
        {
            try
            {
                if (File.Exists(target))
                {
                    File.Delete(target);
                }
                File.Move(source, target);
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }

        public void CopyTheFile(string source, string target)
        {
            File.Copy(source, target, true);
        }
    }
}

/*
 * Describes a drive by index, letter and free space. The letter and index are fixed by the
 * constructor, while the free-space figure can be updated later.
 */
namespace MigrationTool.Transfer.Helper
{
    public class RootDriveInfo
    {
        private string driveLetter;
        private long totalFreeSize;
        private int index;

        /// <summary>
        /// The size argument is stored as free space, not as total capacity.
        /// </summary>
        public RootDriveInfo(int index, string driveLetter, long size)
        {
            this.driveLetter = driveLetter;
            this.totalFreeSize = size;
            this.index = index;
        }

        /// <summary>
        /// 磁盘显示盘符
        /// </summary>
        public string DriverLetter
        {
            get { return driveLetter; }
        }

        /// <summary>
        /// 显示剩余容量
        /// </summary>
        public long TotalFreeSize
        {
            get { return totalFreeSize; }
            set { totalFreeSize = value; }
        }

        /// <summary>
        /// 磁盘显示drive letter的index
        /// </summary>
        public int Index
        {
            get { return index; }
        }
    }
}

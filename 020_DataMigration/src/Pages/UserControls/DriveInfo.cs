namespace DataMigration.Pages.UserControls
{
    /// <summary>
    /// 硬盘
    /// </summary>
    public class DriveInfo
    {
        /// <summary>
        /// 硬盘名称
        /// </summary>
        public string name;
        /// <summary>
        /// 硬盘下的所有文件是否全选了
        /// </summary>
        public bool bFullSelect;

        /// <summary>
        /// 构造
        /// </summary>
        public DriveInfo()
        {

        }
    }
}

/*
 * Counts a char as readable only when its code is between 32 and 65519 and is not 127.
 */
namespace MigrationTool.Transfer.Helper
{
    internal static class CharExtension
    {
        /// <summary>
        /// 筛选掉不可读的字符（即\n,\r,\0,tab等）
        /// </summary>
        internal static bool IsHumanReadable(this char c)
        {
            return c > 31 && c < 65520 && c != 127;
        }
    }

}

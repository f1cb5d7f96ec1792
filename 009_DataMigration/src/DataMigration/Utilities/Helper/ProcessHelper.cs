/*
 * Reports whether the running process is 64-bit.
 */
namespace DataMigration.Utilities.Helper
{
    public static class ProcessHelper
    {
        public static bool Is64BitProcess
        {
            get { return System.Environment.Is64BitProcess; }
        }
    }
}

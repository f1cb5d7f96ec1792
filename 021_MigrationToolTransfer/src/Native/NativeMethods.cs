/*
 * Looks up the current user's known folders through the shell's SHGetKnownFolderPath, mapping each
 * KnownFolder value to its folder ID.
 */
using System;
using System.Runtime.InteropServices;

namespace MigrationTool.Transfer.Native
{
    public static class NativeMethods
    {
        public enum KnownFolder
        {
            Downloads,
            Profile,
            UserProfiles,
            Desktop,
            Documents,
            Music,
            Pictures,
            Videos,
        }

        /// <summary>
        /// Indexed by (int)folder, so the entries must stay in the same order as KnownFolder; a
        /// member added without an entry makes the lookup throw IndexOutOfRangeException.
        /// </summary>
        private static readonly Guid[] KnownFolderGuids =
        {
            new Guid("374DE290-123F-4565-9164-39C4925E467B"),
            new Guid("5E6C858F-0E22-4760-9AFE-EA3317B67173"),
            new Guid("0762D272-C50A-4BB0-A382-697DCD729B80"),
            new Guid("B4BFCC3A-DB2C-424C-B029-7FE99A87C641"),
            new Guid("FDD39AD0-238F-46AF-ADB4-6C85480369C7"),
            new Guid("4BD8D571-6D19-48D3-BE97-422220080E43"),
            new Guid("33E28130-4E1E-4676-835A-98395C3BC3BB"),
            new Guid("18989B1D-99B5-455B-841C-AB7C74E4DDFC"),
        };

        [DllImport("shell32.dll")]
        private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags, IntPtr hToken, out IntPtr ppszPath);

        /// <summary>
        /// The current user's folder, or null when the shell does not know it.
        /// </summary>
        public static string GetKnownFolderPath(KnownFolder folder)
        {
            IntPtr path;
            // A negative HRESULT means failure; flags 0 and a zero token ask for the path of the
            // current user.
            if (SHGetKnownFolderPath(KnownFolderGuids[(int)folder], 0, IntPtr.Zero, out path) < 0)
            {
                return null;
            }
            try
            {
                return Marshal.PtrToStringUni(path);
            }
            finally
            {
                // The shell allocates the string with the COM task allocator; freeing it in
                // finally releases it after the copy, even if the conversion throws.
                Marshal.FreeCoTaskMem(path);
            }
        }
    }
}

/*
 * Tells whether the running Windows is NT-based and at version 6.1 or higher.
 */
using System;

namespace EvvoVik
{
    public static class AdminHelper
    {
        /// <summary>
        /// Windows 7 is NT 6.1.
        /// </summary>
        public static bool IsWindows7orLater()
        {
            return Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version >= new Version(6, 1);
        }
    }
}

/*
 * Stand-in for Windows' view of the disks on the USB bus (WMI: Win32_DiskDrive with InterfaceType
 * "USB", through its partitions to its logical disks), which the transfer engine's SpaceChecker
 * asks for the USB drives. Mono's DriveInfo knows mount points, not drive letters, and no disk
 * bus: here a USB drive is a mount point under one of the folders named in usb-mount-folders
 * (beside DMigration.dll), as a Linux desktop mounts a USB stick under /media or /run/media.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RemovableDrives
{
    public static class UsbDisks
    {
        private static readonly string FoldersFile = Path.Combine(Path.GetDirectoryName(typeof(UsbDisks).Assembly.Location), "usb-mount-folders");

        /// <summary>
        /// The mount points that are USB drives, as DriveInfo names them.
        /// </summary>
        public static List<string> GetLogicalDisks()
        {
            var folders = File.ReadAllLines(FoldersFile).Where(line => line.StartsWith("/")).Select(line => line.TrimEnd('/') + "/").ToList();
            return Environment.GetLogicalDrives().Where(mount => folders.Any(folder => mount.StartsWith(folder, StringComparison.Ordinal))).ToList();
        }
    }
}

/*
 * Resolves Windows known-folder paths through the shell and manages a service-owned data folder.
 * GetPath maps a KnownFolder value to a GUID by its position and asks SHGetKnownFolderPath for the
 * path, either for the calling user or for the default user. ProtectFolderWithOption creates the
 * folder, hands ownership to SYSTEM through icacls and replaces its access rules.
 * ValidateDirPermission checks a folder against that same owner and rule shape, so a folder it
 * rejects can be emptied with DeleteFolder and rebuilt. Off Windows the folder is only created.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace DataMigration.NativeAPI
{
    public static class KnownFolders
    {
        /// <summary>
        /// Bit flags passed unchanged as dwFlags to SHGetKnownFolderPath; GetPath passes only
        /// DontVerify.
        /// </summary>
        [Flags]
        private enum KnownFolderFlags : uint
        {
            SimpleIDList = 0x00000100,
            NotParentRelative = 0x00000200,
            DefaultPath = 0x00000400,
            Init = 0x00000800,
            NoAlias = 0x00001000,
            DontUnexpand = 0x00002000,
            DontVerify = 0x00004000,
            Create = 0x00008000,
            NoAppcontainerRedirection = 0x00010000,
            AliasOnly = 0x80000000
        }

        /// <summary>
        /// Indexed by the integer value of KnownFolder, so this order must match the enum's
        /// declaration order exactly. A new folder needs its GUID at the same position in both.
        /// </summary>
        private static string[] _knownFolderGuids = new string[] {
        "{56784854-C6CB-462B-8169-88E350ACB882}", // Contacts
         "{B4BFCC3A-DB2C-424C-B029-7FE99A87C641}", // Desktop
         "{FDD39AD0-238F-46AF-ADB4-6C85480369C7}", // Documents
         "{374DE290-123F-4565-9164-39C4925E467B}", // Downloads
         "{1777F761-68AD-4D8A-87BD-30B759FA33DD}", // Favorites
         "{BFB9D5E0-C6A9-404C-B2B2-AE6DB6AF4968}", // Links
         "{4BD8D571-6D19-48D3-BE97-422220080E43}", // Music
         "{33E28130-4E1E-4676-835A-98395C3BC3BB}", // Pictures
         "{4C5C32FF-BB9D-43B0-B5B4-2D72E54EAAA4}", // SavedGames
         "{7D1D3A04-DEBB-4115-95CF-2F29DA2920DA}", // SavedSearches
         "{18989B1D-99B5-455B-841C-AB7C74E4DDFC}"  // Videos
        };

        /// <summary>
        /// Returns an HRESULT. On success ppszPath points to a COM-allocated Unicode string that
        /// the caller must free with CoTaskMemFree.
        /// </summary>
        [DllImport("Shell32.dll")]
        private static extern int SHGetKnownFolderPath( [MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags, IntPtr hToken, out IntPtr ppszPath );

        /// <summary>
        /// The folder of all users' program data.
        /// </summary>
        public static string GetProgramData()
        {
            return Environment.GetFolderPath( Environment.SpecialFolder.CommonApplicationData );
        }

        public static string GetPath( KnownFolder knownFolder )
        {
            return GetPath( knownFolder, false );
        }

        public static string GetPath( KnownFolder knownFolder, bool defaultUser )
        {
            // DontVerify lets the shell return the path even when the folder does not exist on
            // disk.
            return GetPath( knownFolder, KnownFolderFlags.DontVerify, defaultUser );
        }

        private static string GetPath( KnownFolder knownFolder, KnownFolderFlags flags, bool defaultUser )
        {
            IntPtr outPath;
            // The enum is cast to an index into _knownFolderGuids, so a value outside 0 to 10
            // throws IndexOutOfRangeException. A token of -1 asks for the default user's folder,
            // and 0 asks for the calling user's. A non-negative HRESULT means success.
            if (SHGetKnownFolderPath( new Guid( _knownFolderGuids[(int)knownFolder] ),
                (uint)flags, new IntPtr( defaultUser ? -1 : 0 ), out outPath ) >= 0)
            {
                // The string is copied into managed memory before the native buffer is released,
                // as the shell call requires.
                string path = Marshal.PtrToStringUni( outPath );
                Marshal.FreeCoTaskMem( outPath );
                return path;
            }
            else
            {
                // A failing HRESULT yields null rather than an exception.
                return null;
            }
        }

        /// <summary>
        /// Resets attributes depth first, so read-only or hidden entries do not block a later
        /// recursive delete: each subdirectory's contents are cleared before the subdirectory
        /// itself. The attributes of dir itself are left as they are.
        /// </summary>
        private static void setAttributesNormal( DirectoryInfo dir )
        {
            foreach (DirectoryInfo subDir in dir.GetDirectories())
            {
                setAttributesNormal( subDir );
                subDir.Attributes = FileAttributes.Normal;
            }
            foreach (FileInfo file in dir.GetFiles())
            {
                file.Attributes = FileAttributes.Normal;
            }
        }

        /// <summary>
        /// Empties folderPath but keeps the folder itself, and does nothing when the path is
        /// missing. Files directly inside get Normal attributes and are deleted. Each subdirectory
        /// has its contents reset by setAttributesNormal and is then deleted recursively.
        /// </summary>
        public static void DeleteFolder( string folderPath )
        {
            if (Directory.Exists( folderPath ))
            {
                DirectoryInfo dir = new DirectoryInfo( folderPath );
                foreach (FileInfo fi in dir.GetFiles())
                {
                    fi.Attributes = FileAttributes.Normal;
                    fi.Delete();
                }
                foreach (DirectoryInfo di in dir.GetDirectories())
                {
                    setAttributesNormal( di );
                    di.Delete( true );
                }
            }
        }

        /// <summary>
        /// Same as ProtectFolderWithOption with cleanInvalidFolder set, so an existing folder that
        /// fails ValidateDirPermission is wiped and rebuilt.
        /// </summary>
        public static void ProtectFolder( string appDataSessionFoler )
        {
            ProtectFolderWithOption( appDataSessionFoler, true );
        }

        /// <summary>
        /// As ProtectFolder; an existing folder with the wrong owner or rules is emptied and made
        /// anew only when cleanInvalidFolder is set.
        /// </summary>
        public static void ProtectFolderWithOption( string appDataSessionFoler, bool cleanInvalidFolder )
        {
            // Without Windows access rules there is no owner or ACL to set, so only the directory
            // is ensured.
            if (!HostHasFileAcls())
            {
                Directory.CreateDirectory( appDataSessionFoler );
                return;
            }
            try
            {
                // DeleteFolder removes the contents first, then Directory.Delete removes the now
                // empty folder so that it is created fresh below.
                if (cleanInvalidFolder && Directory.Exists( appDataSessionFoler ) && !ValidateDirPermission( appDataSessionFoler ))
                { //restore dir protection and cleanup child files
                    DeleteFolder( appDataSessionFoler );
                    Directory.Delete( appDataSessionFoler, true );
                }

                // Returns the existing folder when it is already there, so a folder that passed
                // validation keeps its contents.
                DirectoryInfo di = Directory.CreateDirectory( appDataSessionFoler );
                // A folder whose owner change fails will not have SYSTEM as owner.
                // ValidateDirPermission then rejects it, and a later call with cleanInvalidFolder
                // set wipes it.
                SetDirectoryOwner( appDataSessionFoler );

                System.Security.AccessControl.DirectorySecurity ds = di.GetAccessControl();
                //Disable inheritance, don't keep any inherited rules
                ds.SetAccessRuleProtection( true, false );
                //Grant administrators access
                ds.AddAccessRule(
                    new System.Security.AccessControl.FileSystemAccessRule(
                    new System.Security.Principal.SecurityIdentifier( System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null ),
                        System.Security.AccessControl.FileSystemRights.FullControl,
                        System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                        System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow ) );
                // Everyone gets only ReadAndExecute, which carries no Write or Modify bits, so
                // ValidateDirPermission does not count this rule against the folder.
                ds.AddAccessRule(
                    new System.Security.AccessControl.FileSystemAccessRule(
                        new System.Security.Principal.SecurityIdentifier( System.Security.Principal.WellKnownSidType.WorldSid, null ),
                        System.Security.AccessControl.FileSystemRights.ReadAndExecute,
                        System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                        System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow ) );

                // Writes the descriptor back with inheritance off, inherited rules dropped and the
                // two allow rules flowing down to child folders and files. Explicit rules already
                // on an existing folder stay alongside them.
                di.SetAccessControl( ds );
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Runs icacls.exe from the system folder and waits for it to finish. Returns true only on
        /// exit code 0, and false on a non-zero code or on any exception, such as a failure to
        /// start the process.
        /// </summary>
        private static bool SetDirectoryOwner( string dir )
        {
            try
            {
                string trimDir = dir.TrimEnd( '\\' );//The trailing '\' will make icacls fail, because \" is taken as escape sequence
                using (System.Diagnostics.Process p = new System.Diagnostics.Process())
                {
                    System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo();
                    psi.FileName = System.IO.Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.System ), "icacls.exe" );
                    // For a path X:\data\ the arguments become "X:\data" /setowner SYSTEM.
                    psi.Arguments = "\"" + trimDir + "\" /setowner SYSTEM";
                    psi.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;

                    p.StartInfo = psi;
                    p.Start();
                    p.WaitForExit();
                    if (p.ExitCode == 0)
                        return true;
                    else
                        return false;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Off Windows (Mono) folders have no Windows owner and access rules: a folder is only
        /// made, and none counts as one the service protected.
        /// </summary>
        private static bool HostHasFileAcls()
        {
            return Environment.OSVersion.Platform == PlatformID.Win32NT;
        }

        /// <summary>
        /// Returns true only when the owner is LocalSystem and at least one allow rule grants Write
        /// or Modify, with every such rule belonging to BUILTIN\Administrators. Inherited rules are
        /// included. Off Windows the result is always false. A folder made by
        /// ProtectFolderWithOption passes: admin FullControl contains both rights, and Everyone
        /// ReadAndExecute contains neither.
        /// </summary>
        public static bool ValidateDirPermission( string strDir )
        {
            if (!HostHasFileAcls())
            {
                return false;
            }
            System.Security.Principal.IdentityReference owner = Directory.GetAccessControl( strDir ).GetOwner( typeof( System.Security.Principal.SecurityIdentifier ) );

            // Starts as invalid, so a folder with another owner, or with no allow rule granting
            // Write or Modify, is rejected.
            bool isInvalid = true;
            if (owner == new System.Security.Principal.SecurityIdentifier( System.Security.Principal.WellKnownSidType.LocalSystemSid, null ))
            {
                System.Security.AccessControl.AuthorizationRuleCollection rules = Directory.GetAccessControl( strDir )
                        .GetAccessRules( true, true, typeof( System.Security.Principal.SecurityIdentifier ) );

                System.Security.Principal.SecurityIdentifier rootAdmin = new System.Security.Principal.SecurityIdentifier( System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null );

                foreach (System.Security.AccessControl.FileSystemAccessRule rule in rules)
                {
                    // Write and Modify are composite rights, so each mask must match in full. A
                    // rule holding only some write bits, such as AppendData alone, is not counted.
                    if ((rule.FileSystemRights & System.Security.AccessControl.FileSystemRights.Write) == System.Security.AccessControl.FileSystemRights.Write
                        || (rule.FileSystemRights & System.Security.AccessControl.FileSystemRights.Modify) == System.Security.AccessControl.FileSystemRights.Modify)
                    {
                        if (rule.AccessControlType == System.Security.AccessControl.AccessControlType.Allow)
                        {
                            // The first qualifying rule for any other identity decides the result,
                            // so the loop stops there. Deny rules are never examined.
                            isInvalid = rule.IdentityReference != rootAdmin;
                            if (isInvalid)
                            {
                                break;
                            }
                        }
                    }
                }
            }

            return !isInvalid;
        }

    }

    /// <summary>
    /// Members index _knownFolderGuids by their order, so they must not be reordered or given
    /// explicit numbers apart from that array.
    /// </summary>
    public enum KnownFolder
    {
        Contacts,
        Desktop,
        Documents,
        Downloads,
        Favorites,
        Links,
        Music,
        Pictures,
        SavedGames,
        SavedSearches,
        Videos
    }

}

/*
 * Keeps one account token in the Windows Credential Manager as a generic credential whose target
 * is the fixed AppName, with the user name stored beside it. SetValueByKey writes through
 * CredWrite, which replaces any credential with the same target and type, so only the last user
 * written is kept. GetValueByKey reads it back with CredRead and returns the secret only for a
 * matching user name. Native buffers from CredRead and CredEnumerate are released with CredFree,
 * either through CriticalCredentialHandle or explicitly, after their strings have been copied into
 * managed objects.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace EvvoVik.Utils
{
    /// <summary>
    /// 基于credential MGR操作
    /// </summary>
    public static class CredentialMgr
    {
        /// <summary>
        /// 获取CM的密码
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static string GetValueByKey(string key)
        {
            string value = string.Empty;
            Credential cre = ReadCredential();
            if (cre != null)
            {
                // The user name comparison ignores case. A different user, or no stored
                // credential, gives an empty string.
                if (key.Equals(cre.UserName, StringComparison.InvariantCultureIgnoreCase))
                {
                    value = cre.Password;
                }
            }
            return value;
        }

        /// <summary>
        /// 设定密码到CM
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="token"></param>
        public static void SetValueByKey(string userName, string token)
        {
            // Exceptions from WriteCredential, for an oversized secret or a failed CredWrite,
            // reach the caller unchanged.
            WriteCredential(userName, token);
        }

        public static void Clear()
        {
        }

        //Read the credentials that were written
        private static Credential ReadCredential()
        {
            IntPtr nCredPtr;
            Credential cred;
            // The using block frees the native buffer when it ends, so ReadCredential(CREDENTIAL)
            // must copy the strings out inside it.
            if (CredentialMgr.CredRead(AppName, CredentialType.Generic, 0, out nCredPtr))
            {
                using (CriticalCredentialHandle critCred = new CriticalCredentialHandle(nCredPtr))
                {
                    cred = ReadCredential(critCred.GetCredential());
                }
            }
            else
            {
                return null;
            }
            return cred;
        }
        
        //Obtain the credential object from IntPtr and return a Credential.
        private static Credential ReadCredential(CREDENTIAL credential)
        {
            string target = Marshal.PtrToStringUni(credential.TargetName);
            string userName = Marshal.PtrToStringUni(credential.UserName);

            string secret = null;
            if (credential.CredentialBlob != IntPtr.Zero)
            {
                // CredentialBlobSize counts bytes and the blob holds UTF-16 text, so halving gives
                // the character count; for example, a 6-byte blob yields 3 characters.
                secret = Marshal.PtrToStringUni(credential.CredentialBlob, (int)credential.CredentialBlobSize/2);
            }
            return new Credential(credential.Type, target, userName, secret);
        }

        //Save/update the credentials
        private static int WriteCredential(string userName, string secret)
        {
            byte[] bSecret = secret == null ? null : Encoding.Unicode.GetBytes(secret);
            // Version 6.1 is Windows 7. The limits apply to UTF-16 bytes, so they come to 256 and
            // 1280 characters.
            if (Environment.OSVersion.Version < new Version(6, 1))
            {
                if (bSecret != null && bSecret.Length > CRED_MAX_CREDENTIAL_BLOB_SIZE)
                {
                    throw new ArgumentOutOfRangeException("secret",
                        "The secret message has exceeded 512 bytes.");
                }
            }
            else
            {
                if (bSecret != null && bSecret.Length > CRED_MAX_CREDENTIAL_BLOB_SIZE_WINDOWS7)
                {
                    throw new ArgumentOutOfRangeException("secret",
                        "The secret message has exceeded 2560 bytes.");
                }
            }
            var cred = new CREDENTIAL();
            cred.AttributeCount = 0;
            cred.Attributes = IntPtr.Zero;
            cred.Comment = IntPtr.Zero;
            cred.TargetAlias = IntPtr.Zero;
            cred.Type = CredentialType.Generic;
            // Persisting per local machine keeps the credential after the user logs off, which
            // Session persistence would not.
            cred.Persist = (uint)CredentialPersistence.LocalMachine;
            cred.CredentialBlobSize = (uint)(bSecret == null ? 0 : bSecret.Length);
            cred.TargetName = Marshal.StringToCoTaskMemUni(AppName);
            // CredentialBlobSize was set from the encoded bytes, so CredWrite stores exactly those
            // bytes and not the terminator that StringToCoTaskMemUni appends.
            cred.CredentialBlob = Marshal.StringToCoTaskMemUni(secret);
            // A null userName falls back to the current Windows user name.
            cred.UserName = Marshal.StringToCoTaskMemUni(userName ?? Environment.UserName);
            bool written = CredentialMgr.CredWrite(ref cred, 0);
            // The error code is read immediately after CredWrite, before the frees, so no later
            // call can overwrite it.
            int lastError = Marshal.GetLastWin32Error();
            Marshal.FreeCoTaskMem(cred.TargetName);
            Marshal.FreeCoTaskMem(cred.CredentialBlob);
            Marshal.FreeCoTaskMem(cred.UserName);
            if (written)
            {
                return 0;
            }
            throw new Exception(string.Format("CredWrite failed with the error code {0}.", lastError));
        }

        //Clear the credentials
        private static void ClearCredential()
        {
            // Enumerates every credential of the current user without a filter and deletes only
            // those whose target equals AppName. Each CredRead buffer is freed, and the
            // enumeration array is freed last.
            int count;
            IntPtr pCredentials;
            bool ret = CredEnumerate(null, 0, out count, out pCredentials);
            if (ret)
            {
                try
                {
                    // pCredentials is an array of pointers, so entry n sits at n times the pointer
                    // size and points to one CREDENTIAL.
                    for (int n = 0; n < count; n++)
                    {
                        // Get the credential from this index.
                        IntPtr credential = Marshal.ReadIntPtr(pCredentials,
                            n * Marshal.SizeOf(typeof(IntPtr)));
                        var c = (CREDENTIAL)Marshal.PtrToStructure(credential, typeof(CREDENTIAL));

                        var target = Marshal.PtrToStringUni(c.TargetName);

                        IntPtr nCredPtr;
                        if (target == AppName
                            && CredentialMgr.CredRead(target, CredentialType.Generic, 0, out nCredPtr))
                        {
                            try
                            {
                                CredentialMgr.CredDelete(target, CredentialType.Generic, 0);
                            }
                            finally
                            {
                                CredentialMgr.CredFree(nCredPtr);
                            }
                        }
                    }
                }
                finally
                {
                    CredFree(pCredentials);
                }
            }

        }

        /// <summary>
        /// Target name of the single credential this class reads, writes and deletes.
        /// </summary>
        private static readonly string AppName = "Evritra_Data_Migration_{F166F69F-5404-4DE6-98AF-9DBA3E04A41B}";

        //Maximum size of a generic credential blob before Windows 7
        private const uint CRED_MAX_CREDENTIAL_BLOB_SIZE = 512;
        //Maximum size of a generic credential blob on Windows 7 and later
        private const uint CRED_MAX_CREDENTIAL_BLOB_SIZE_WINDOWS7 = 2560;

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error report why a call failed.
        /// </summary>
        [DllImport("Advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredRead(string target, CredentialType type, int reservedFlag, out IntPtr credentialPtr);

        [DllImport("Advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredWrite([In] ref CREDENTIAL userCredential, [In] UInt32 flags);

        [DllImport("Advapi32.dll", EntryPoint = "CredDelete", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool CredDelete(string targetName, CredentialType type, int flags);

        [DllImport("advapi32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredEnumerate(string filter, int flag, out int count, out IntPtr pCredentials);

        [DllImport("Advapi32.dll", EntryPoint = "CredFree", SetLastError = true)]
        private static extern bool CredFree([In] IntPtr cred); //NOTE: It doesn't matter if we import as IntPtr or ref CriticalHandle


        /// <summary>
        /// Mirrors the native CREDENTIALW layout field by field; PtrToStructure and CredWrite
        /// depend on this field order and these types staying the same.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct CREDENTIAL
        {
            public uint Flags;
            public CredentialType Type;
            public IntPtr TargetName;
            public IntPtr Comment;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
            public uint CredentialBlobSize;
            public IntPtr CredentialBlob;
            public uint Persist;
            public uint AttributeCount;
            public IntPtr Attributes;
            public IntPtr TargetAlias;
            public IntPtr UserName;
        }

        /// <summary>
        /// The values match the native persistence codes: Session 1, LocalMachine 2, Enterprise 3.
        /// </summary>
        private enum CredentialPersistence : uint
        {
            Session = 1,
            LocalMachine,
            Enterprise
        }

        /// <summary>
        /// Wraps the CredRead buffer so that CredFree runs when the handle is disposed or
        /// finalised; zero and -1 count as invalid.
        /// </summary>
        private sealed class CriticalCredentialHandle : CriticalHandleZeroOrMinusOneIsInvalid
        {
            public CriticalCredentialHandle(IntPtr preexistingHandle)
            {
                SetHandle(preexistingHandle);
            }

            public CREDENTIAL GetCredential()
            {
                if (!IsInvalid)
                {
                    // Copies the structure, but its string fields still point into the native
                    // buffer and are valid only until the handle is released.
                    var cred = (CREDENTIAL)Marshal.PtrToStructure(handle, typeof(CREDENTIAL));
                    return cred;
                }
                throw new InvalidOperationException("Invalid CriticalHandle!");
            }

            protected override bool ReleaseHandle()
            {
                if (!IsInvalid)
                {
                    CredentialMgr.CredFree(handle);
                    // Marking the handle invalid after freeing keeps a second release from calling
                    // CredFree again.
                    SetHandleAsInvalid();
                    return true;
                }
                return false;
            }
        }
    }

    /// <summary>
    /// Read-only snapshot of a stored credential built by ReadCredential; its values never change
    /// after construction.
    /// </summary>
    public class Credential
    {
        readonly string _applicationName;
        readonly string _userName;
        readonly string _password;
        readonly CredentialType _credentialType;

        /// <summary>
        /// Credential Type
        /// </summary>
        public CredentialType CredentialType
        {
            get { return _credentialType; }
        }

        /// <summary>
        /// Application name（Evritra_Data_Migration_{00000000-0000-0000-0000-000000000000}）
        /// </summary>
        public string ApplicationName
        {
            get { return _applicationName; }
        }

        /// <summary>
        /// User name
        /// </summary>
        public string UserName
        {
            get { return _userName; }
        }

        /// <summary>
        /// Token
        /// </summary>
        public string Password
        {
            get { return _password; }
        }

        public Credential(CredentialType credentialType, string applicationName, string userName, string password)
        {
            _applicationName = applicationName;
            _userName = userName;
            _password = password;
            _credentialType = credentialType;
        }

        public override string ToString()
        {
            return string.Format("CredentialType: {0}, ApplicationName: {1}, UserName: {2}, Password: {3}", 
                CredentialType, ApplicationName, UserName, Password);
        }
    }
}

/*
 * Converts between SecureString and ordinary strings and wipes sensitive data from memory.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using DataMigration.Utilities;

namespace MigrationTool.Transfer.Helper
{
    public static class SecureStringHelper
    {
        public static string GetPlainStringFromSecureString(this SecureString secureString)
        {
            string plaintString = null;
            IntPtr unmanagedString = IntPtr.Zero;
            try
            {
                // The text passes through an unmanaged Unicode buffer, which the finally block
                // zeroes and frees whether or not the copy succeeded; any failure yields null.
                unmanagedString = Marshal.SecureStringToGlobalAllocUnicode(secureString);
                plaintString = Marshal.PtrToStringUni(unmanagedString);
            }
            catch (Exception)
            {
                plaintString = null;
            }
            finally
            {
                // Mono reads the buffer even when none was made (a null SecureString).
                if (unmanagedString != IntPtr.Zero)
                {
                    Marshal.ZeroFreeGlobalAllocUnicode(unmanagedString);
                }
            }

            return plaintString;
        }

        public static SecureString GetSecureStringFromPlaintring(this string plainString, bool toMakeReadOnly = true, bool toZeroPlainStringAfterUsing = false)
        {
            SecureString ss = null;
            // Null or empty input creates no SecureString, so the method returns null and logs the
            // failure.
            if (!string.IsNullOrEmpty(plainString))
            {
                unsafe
                {
                    fixed (char* pchar = plainString)
                    {
                        // The string is pinned while its characters are copied, so the garbage
                        // collector cannot move it during the copy.
                        ss = new SecureString(pchar, plainString.Length);
                        if (toMakeReadOnly)
                            ss.MakeReadOnly();
                    }
                }
            }
            // Wiping happens after the copy and independently of whether a SecureString was
            // created.
            if (toZeroPlainStringAfterUsing)
                DestroyPlainString(plainString);
            if (ss == null)
                LogHelper.LogInfo("fail to create secure string");
            return ss;
        }

        public static unsafe string DestroyPlainString(this string plainString)
        {
            if (plainString != null)
            {
                fixed (char* pchar = plainString)
                {
                    for (int i = 0; i < plainString.Length; i++)
                    {
                        // Overwrites the characters of the string object itself through a pinned
                        // pointer, so every reference to that instance sees the zeros.
                        pchar[i] = '\0';
                    }
                }
            }
            // Returns null so callers can wipe and clear their variable in one statement.
            return null;
        }

        public static SecureString DestroySecureString(SecureString secureString)
        {
            if (secureString != null)
            {
                // SecureString.Clear throws on a read-only instance, so the clear is skipped there
                // and Dispose does the wiping.
                if (!secureString.IsReadOnly())
                    secureString.Clear();
                secureString.Dispose();
            }
            return null;
        }

        public static unsafe byte[] DestroyPlainStringBytes(byte[] bytes)
        {
            if (bytes != null)
            {
                fixed (byte* pbyte = bytes)
                {
                    for (int i = 0; i < bytes.Length; i++)
                    {
                        // Zeroes the array in place, and the method returns null like the string
                        // version.
                        pbyte[i] = 0;
                    }
                }
            }
            return null;
        }
    }
}

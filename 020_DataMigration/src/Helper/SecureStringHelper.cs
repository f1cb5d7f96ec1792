/*
 * Converts between SecureString and plain managed strings, and wipes secrets in place. Plain text
 * read out of a SecureString passes through unmanaged memory that is zeroed and freed before the
 * method returns, while plain text going in is copied through a pinned pointer. The Destroy
 * methods overwrite or clear their argument and return null, so a caller can write x = DestroyX(x)
 * and drop the reference in the same step.
 */
using System;
using System.Security;
using System.Runtime.InteropServices;

namespace DataMigration.Helper
{
   public class SecureStringHelper
   {
      public static string GetPlainStringFromSecureString(SecureString secureString)
      {
         string plainString = null;
         IntPtr pWideString = IntPtr.Zero;
         try
         {
            // Any exception, for example the ArgumentNullException from a null argument, makes the
            // method return null instead of throwing, and the finally block still runs.
            pWideString = Marshal.SecureStringToGlobalAllocUnicode(secureString);
            plainString = Marshal.PtrToStringUni(pWideString);
         }
         catch (Exception)
         {
            plainString = null;
         }
         finally
         {
            Marshal.ZeroFreeGlobalAllocUnicode(pWideString); // Zero-out the string
         }

         return plainString;
      }

      public static SecureString GetSecureStringFromPlaintring(string plainString, bool toMakeReadOnly = true, bool toZeroPlainStringAfterUsing = false)
      {
         SecureString secureString = null;
         // Null or empty input yields null, not an empty SecureString.
         if (!string.IsNullOrEmpty(plainString))
         {
            unsafe
            {
               fixed (char* pWideString = plainString)
               {
                  // Pinning with fixed keeps the string from moving while its characters are
                  // copied into the new SecureString.
                  secureString = new SecureString(pWideString, plainString.Length);
                  if (toMakeReadOnly)
                  {
                     // The result is read-only by default, so DestroySecureString will skip Clear
                     // on it and only dispose it.
                     secureString.MakeReadOnly();
                  }
               }
            }
         }

         // The wipe runs after the copy, so the SecureString keeps the characters while the passed
         // string itself is overwritten with zeros.
         if (toZeroPlainStringAfterUsing)
         {
            DestroyPlainString(plainString);
         }

         return secureString;
      }

      public static string DestroyPlainString(string plainString)
      {
         if (plainString != null)
         {
            // Clear the managed string
            unsafe
            {
               fixed (char* pWideString = plainString)
               {
                  for (int i = 0; i < plainString.Length; i++)
                  {
                     pWideString[i] = '\0';
                  }
               }
            }
         }

         return null;
      }

      public static SecureString DestroySecureString(SecureString secureString)
      {
         if (secureString != null)
         {
            // Clear the managed string
            if (!secureString.IsReadOnly())
            {
               // Clear on a read-only SecureString throws InvalidOperationException, hence the
               // check.
               secureString.Clear();
            }
            secureString.Dispose();
         }

         return null;
      }

      /// <summary>
      /// Sets every byte of the caller's own array to 0; the returned null lets the caller drop its
      /// reference.
      /// </summary>
      public static byte[] DestroyPlainStringBytes(byte[] bytes)
      {
         if (bytes != null)
         {
            // Clear the managed bytes
            unsafe
            {
               fixed (byte* pWideString = bytes)
               {
                  for (int i = 0; i < bytes.Length; i++)
                  {
                     pWideString[i] = 0;
                  }
               }
            }
         }

         return null;
      }
   }
}

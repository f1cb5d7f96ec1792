/*
 * Formats bytes as uppercase two-digit hex pairs joined by a chosen separator.
 */
using System;
using System.Linq;

namespace DataMigration.Utilities
{
    public static class StringHelper
    {
        /// <summary>
        /// "0A 1B FF" for separator " ".
        /// </summary>
        public static string ByteArrayToHexString(byte[] bytes, string separator)
        {
            // An empty array gives an empty string.
            return string.Join(separator, bytes.Select(b => b.ToString("X2")));
        }
    }
}

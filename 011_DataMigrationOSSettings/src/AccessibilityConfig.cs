/*
 * Holds the names and SystemParametersInfo action values used by the accessibility module, and the
 * HighContrast struct that crosses that native call. The struct turns its Flags and DefaultScheme
 * into "Flags,DefaultScheme" text for the settings file, and parses that text back before
 * applying.
 */
using System;
using System.Runtime.InteropServices;

namespace DataMigration.OSSettings
{
    /// <summary>
    /// Accessibility configuration details
    /// </summary>
    public class AccessibilityConfig
    {
        #region dllimport

        /// <summary>
        /// This overload lets the marshaller fill a HighContrast directly. The IntPtr overload
        /// below takes a hand-built unmanaged buffer, and that is the one MAccessibility calls.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool SystemParametersInfo(uint action, uint param, ref HighContrast pParam, uint winIni);

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool SystemParametersInfo(uint action, uint param, IntPtr pParam, uint winIni);

        #endregion

        #region element properties

        public static string ModuleId
        {
            get { return "MAccessibility"; }
        }

        public static string ModuleName
        {
            get { return "Accessibility"; }
        }

        public static string ModuleXmlFileName
        {
            get { return "accessibility.xml"; }
        }

        public static string XmlElementAttributeHighContrast
        {
            get { return "highContrast"; }
        }

        /// <summary>
        /// Passed as the action argument when reading the setting; SetHighContrastAction below is
        /// used when writing it.
        /// </summary>
        public static uint GetHighContrastAction
        {
            get { return 66; }
        }

        public static uint SetHighContrastAction
        {
            get { return 67; }
        }

        public static uint WindowsInitiaValue
        {
            get { return 1; }
        }
        #endregion

        #region Accessibility  Definition

        /// <summary>
        /// Field order matters: MAccessibility fills and reads buffers by hand with Size at offset
        /// 0, Flags at offset 4 and the scheme pointer at offset 8.
        /// </summary>
        public struct HighContrast
        {
            public uint Size;
            public Int32 Flags;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string DefaultScheme;

            /// <summary>
            /// Size is left out, so Flags 2 with scheme "S" gives "2,S".
            /// </summary>
            public string Format()
            {
                return String.Format("{0}{1}{2}", Flags.ToString(), Seperator, DefaultScheme);
            }

            public bool IsEqual(HighContrast highContrast)
            {
                return Size == highContrast.Size && Flags == highContrast.Flags &&
                       DefaultScheme.CompareTo(highContrast.DefaultScheme) == 0;
            }

            /// <summary>
            /// Rejects null, text shorter than three characters (such as "0,") and text without a
            /// comma. Splitting at the first comma keeps any later commas in the scheme, so "2,A,B"
            /// gives Flags 2 and DefaultScheme "A,B".
            /// </summary>
            public static HighContrast Parse(string formattedString)
            {
                if (String.IsNullOrEmpty(formattedString) || formattedString.Length < MinimizeLength || !formattedString.Contains(Seperator))
                {
                    throw new ArgumentException("format string is invalid.");
                }
                HighContrast highContrast = new HighContrast();
                // Size comes from the struct's marshalled size in the current process, not from
                // the text.
                highContrast.Size = (UInt32) Marshal.SizeOf(highContrast);
                int iPosition = formattedString.IndexOf(Seperator);
                if (!Int32.TryParse(formattedString.Substring(0, iPosition), out highContrast.Flags))
                {
                    throw new ArgumentException("format string is invalid.");
                }
                highContrast.DefaultScheme = formattedString.Substring(iPosition + 1, formattedString.Length - iPosition - 1);
                return highContrast;
            }

            private static string Seperator
            {
                get { return ","; }
            }

            private static int MinimizeLength
            {
                get { return "0,0".Length; }
            }
        }

        #endregion
    }
}

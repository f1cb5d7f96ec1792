/*
 * Builds display strings for the UI on each read, with nothing cached. Most properties fill the
 * {0} placeholder of a resource template with another resource string or with the assembly
 * version. The paired label properties instead join a label resource and its tip resource with one
 * space. One property returns a fixed literal rather than a resource.
 */
using System.Reflection;

namespace DataMigration.Properties
{
    public class AboutSupplymentaryResource
    {
        public static string AppVersion
        {
            get
            {
                return string.Format(Resources.AppVersion, Assembly.GetExecutingAssembly()?.GetName().Version.ToString());
            }
        }

        public static string AppCopyright
        {
            get
            {
                // Placeholder {0} in AppCopyright takes the Evritra resource string.
                return string.Format(Resources.AppCopyright, Resources.Evritra);
            }
        }

        public static string AboutApp
        {
            get
            {
                // The same AppName resource is put into several templates here and below, so these
                // texts stay in step when that name changes.
                return string.Format(Resources.AboutAppName, Resources.AppName);
            }
        }

        public static string NewPCUserGuideTips
        {
            get
            {
                return string.Format(Resources.NewPCUserGuide_Tips1, Resources.AppName);
            }
        }


        public static string FinishTips
        {
            get
            {
                return string.Format(Resources.FinishTipsDlg_Tips, Resources.AppName);
            }
        }

        public static string UpToDate
        {
            get
            {
                return string.Format(Resources.SettingDlgUpdateContent, Resources.AppName);
            }
        }


        public static string CloudPageTitle
        {
            get
            {
                // The Cloud resource fills the placeholder in both the page title and the space
                // description below.
                return string.Format(Resources.CloudPageTitle, Resources.Cloud);
            }
        }

        public static string DropboxSignUpTips
        {
            get
            {
                return string.Format(Resources.DropboxSpaceDesc, Resources.Cloud);
            }
        }

        public static string OldPCAccessibility
        {
            get
            {
                // This is plain concatenation with no template, so the label always comes first
                // and exactly one space separates it from the tip.
                return Resources.OldPC + " " + Resources.OldPCTips;
            }
        }

        public static string NewPCAccessibility
        {
            get
            {
                return Resources.NewPC + " " + Resources.NewPCTips;
            }
        }

        public static string LicensesURL
        {
            get
            {
                // This is a hard-coded literal, unlike the resource-based properties, so it is the
                // same for every culture.
                return @"https://files.example/migration/license.html";
            }
        }

        public static string FeedbackPageTitle
        {
            get
            {
                return string.Format(Resources.FeedbackPageTitle, Resources.AppName);
            }
        }


        public static string USBTransMethod_Wifi
        {
            get
            {
                return Resources.WiFi + " " + Resources.WiFiTips;
            }
        }

        public static string USBTransMethod_USB 
        {
            get
            {
                return Resources.USB + " " + Resources.USBTips;
            }
        }

        public static string USBBR_Backup
        {
            get
            {
                return Resources.Backup + " " + Resources.BackupTips;
            }
        }

        public static string USBBR_Restore
        {
            get
            {
                return Resources.Restore + " " + Resources.RestoreTips;
            }
        }

    }
}

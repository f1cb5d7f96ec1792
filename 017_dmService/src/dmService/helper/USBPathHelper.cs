/*
 * Maps local paths of captured data to paths relative to a USB transfer package, and classifies
 * paths by user profile. Settings files are rebased under a Settings folder. Items in the six
 * user-library categories have their known-folder prefix replaced by the category name, found
 * through GetCategoryPath. Shortcuts lose the colon after the drive letter.
 */
using DataMigration.Utilities;
using DMigration.NamedPipeProtocol;
using MigrationTool.Transfer.Core;
using MigrationTool.Transfer.Native;
using System;
using System.IO;

namespace dmService.helper
{
    public class USBPathHelper
    {
        public static readonly Configuration Config = ConfigurationManager.CurrentConfiguration;

        public static string GetRelativePath(CoreCategoryType ctype, string path)
        {
            string relativePath = "";
            switch (ctype)
            {
                case CoreCategoryType.Setting:
                case CoreCategoryType.AppSetting:
                case CoreCategoryType.MachineSetting:
                    // Removes the parent directory of the capture settings path from path before
                    // combining the rest, without its leading separator, with Settings. Replace
                    // removes every occurrence and is case-sensitive.
                    relativePath = Path.Combine("Settings", path.Replace(CoreLongPathHelper.Instance.GetDirectoryName(DataMigration.Model.PublicData.Instance.CaptureSettingsPath), "").TrimStart('\\', '/'));
                    break;
                case CoreCategoryType.Desktop:
                case CoreCategoryType.Documents:
                case CoreCategoryType.Downloads:
                case CoreCategoryType.Music:
                case CoreCategoryType.Pictures:
                case CoreCategoryType.Videos:
                    string categoryPath = GetCategoryPath(ctype);
                    // GetCategoryPath returns string.Empty, not null, for types it does not list,
                    // so this branch runs only when the known-folder lookup itself returns null.
                    if (categoryPath == null)
                    {
                        string errInfo = string.Format("USBPathHelper: the category path of {0} is null", ctype.ToString());
                        LogHelper.LogError(errInfo);
                        throw new Exception(errInfo);
                    }
                    relativePath = path.Replace(categoryPath, ctype.ToString());
                    break;
                case CoreCategoryType.Shortcut:
                    // Drops the second character, the colon after the drive letter: C:\Links\a.lnk
                    // becomes C\Links\a.lnk.
                    relativePath = path.Remove(1, 1);
                    break;
                default:
                    // Every other category gets an empty string.
                    break;
            }

            return relativePath;
        }

        public static bool? IsCurrentUserFolder(string path)
        {
            bool? ret = null;
            if (path.Contains(NativeMethods.GetKnownFolderPath(NativeMethods.KnownFolder.UserProfiles) + @"\"))
            {
                // determine whether folder containing user name;
                if (path.Contains(NativeMethods.GetKnownFolderPath(NativeMethods.KnownFolder.Profile)))
                {
                    ret = true;
                }
                else
                {
                    ret = false;
                }
            }

            return ret;

        }


        private static string GetCategoryPath(CoreCategoryType type)
        {
            string retPath = string.Empty;

            switch (type)
            {
                case CoreCategoryType.Desktop:
                    retPath = NativeMethods.GetKnownFolderPath(NativeMethods.KnownFolder.Desktop);
                    break;
                case CoreCategoryType.Documents:
                    retPath = NativeMethods.GetKnownFolderPath(NativeMethods.KnownFolder.Documents);
                    break;
                case CoreCategoryType.Downloads:
                    retPath = NativeMethods.GetKnownFolderPath(NativeMethods.KnownFolder.Downloads);
                    break;
                case CoreCategoryType.Pictures:
                    retPath = NativeMethods.GetKnownFolderPath(NativeMethods.KnownFolder.Pictures);

                    break;
                case CoreCategoryType.Videos:
                    retPath = NativeMethods.GetKnownFolderPath(NativeMethods.KnownFolder.Videos);
                    break;
                case CoreCategoryType.Music:
                    retPath = NativeMethods.GetKnownFolderPath(NativeMethods.KnownFolder.Music);
                    break;
            }
            return retPath;
        }
    }
}

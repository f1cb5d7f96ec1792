/*
 * File entry for a thumbnail that counts as downloaded whenever it exists, with no last-write-time
 * comparison and no status update.
 */
namespace MigrationTool.Transfer.Core
{
    public class CoreThumbnailFileInfo : CoreFileInfo
    {

        public CoreThumbnailFileInfo(string fullname, CoreDirectoryInfo parant, string id = null) :
            base(fullname, parant, id)
        {


        }
        public override bool IsDownloaded()
        {
            return Exists();
        }
    }
}

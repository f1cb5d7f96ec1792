/*
 * File entry for a raw image that carries an associated thumbnail entry and an orientation value,
 * and otherwise behaves as a regular file.
 */
namespace MigrationTool.Transfer.Core
{
    public class CoreRawImageFileInfo : CoreFileInfo
    {
        public CoreRawImageFileInfo(string fullname, CoreDirectoryInfo parant, string id = null) :
            base(fullname, parant, id)
        {
        }

        public CoreThumbnailFileInfo Thumbnail { get; set; }
        public int Orientation { get; set; }
    }
}

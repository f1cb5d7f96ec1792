/*
 * Total, used and free sizes of a storage space, held as longs.
 */
namespace DMigration.NamedPipeProtocol
{
    public class SpaceUsageInfo
    {
        public long TotalSize { get; set; }
        public long UsedSize { get; set; }
        public long FreeSize { get; set; }
    }
}

/*
 * Byte-size units and fixed sizes as compile-time constants. CompressionSize is 5 MByte (5,242,880
 * bytes) and SpeedTestSize is 20 MByte (20,971,520 bytes).
 */
namespace CommonModel.Models
{
    public static class Const
    {
        public const int KByte = 1024;
        public const int MByte = 1024 * 1024;
        public const long GByte = 1024L * 1024 * 1024;
        public const int CompressionSize = 5 * MByte;
        public const string TempFileExtension = "$tmp";
        public const int SpeedTestSize = 20 * MByte;
    }
}

/*
 * Kinds of transferable item; Unknown is zero, so an unset value reads Unknown.
 */
namespace DataMigration.Model
{
    public enum TransferItemType
    {
        Unknown = 0,
        Application = 1,
        SystemSetting = 2,
        MyPicture = 3,
        MyDocument = 4,
        MyMusic = 5,
        MyVideo = 6,
        MyDesktop = 7
    }
}

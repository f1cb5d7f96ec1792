/*
 * Outcomes a space-check dialog can report; UNKNOWN is the default value.
 */
namespace DataMigration.Pages.NewPage
{
    public enum SpaceCheckDlgResult
    {
        UNKNOWN,
        YES,
        NO,
        ERROR,
        CANCEL
    }
}

/*
 * Six settings categories, with Unknown at zero, so an unset value reads Unknown.
 */
namespace DataMigration.Model
{
    public enum SettingsGroupType
    {
        Unknown = 0,
        AppearanceAndPersonalization = 1,
        HardwareAndSound = 2,
        EaseOfAccess =3,
        DateAndTime = 4,
        NetworkAndInternet = 5,
        SystemAndSecurity = 6
    }
}

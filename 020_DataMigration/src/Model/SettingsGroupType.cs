/*
 * Lists the settings groups, with Unknown as the zero default value.
 */
namespace DataMigration.Model
{
    public enum SettingsGroupType
    {
        Unknown,
        AppearanceAndPersonalization,
        HardwareAndSound,
        EaseOfAccess,
        DateAndTime,
        NetworkAndInternet,
        SystemAndSecurity
    }
}

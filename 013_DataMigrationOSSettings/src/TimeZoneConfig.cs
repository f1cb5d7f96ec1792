/*
 * Holds the fixed values shared by the time zone module: its id and display name, the XML file
 * name, the key for the serialized record, and -1, the result that Capture treats as a failed read
 * of the current time zone.
 */
using System;

namespace DataMigration.OSSettings
{
    class TimeZoneConfig
    {
        public static string ModuleId
        {
            get
            {
                return "MTimeZone";
            }
        }

        public static string ModuleName
        {
            get
            {
                return "TimeZone";
            }
        }

        public static string ModuleXmlFileName
        {
            get
            {
                return "TimeZone.xml";
            }
        }

        public static string XmlElementAttributeTimeZoneInfo
        {
            get
            {
                return "TimeZoneInfo";
            }
        }

        public static int Time_Zone_ID_Invalid
        {
            get
            {
                return -1;
            }
        }
    }
}

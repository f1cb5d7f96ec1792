/*
 * Loads an assembly from a path, creates one instance of each type in it that derives from
 * MTemplate, and records each instance in Settings under its module ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace DataMigration.OSSettings
{
    public class ModulesFactory
    {
        public Dictionary<string, MTemplate> Settings = new Dictionary<string, MTemplate>();

        public void LoadSettings(string DllPath)
        {
            // Paths ending in MTemplate.dll are skipped; the check is case-sensitive.
            if (DllPath.EndsWith("MTemplate.dll")) return;
            Assembly obj = Assembly.LoadFrom(DllPath);
            IEnumerable<MTemplate> instance = null;
            if (obj.GetTypes() != null)
            {
                // The query is lazy, so instances are created only as the loop below enumerates
                // it.
                instance = from t in obj.GetTypes()
                           where t.IsSubclassOf(typeof(MTemplate))
                           select Activator.CreateInstance(t) as MTemplate;
            }
            if (instance != null)
            {
                foreach (MTemplate item in instance)
                {
                    // Add throws on a duplicate module ID, including IDs registered by earlier
                    // calls, because Settings keeps its entries.
                    Settings.Add(item.GetModuleID(), item);
                }
            }
        }
    }
}

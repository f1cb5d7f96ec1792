/*
 * Reads the computer model and the BIOS serial number through WMI, taking the first property of
 * the first object returned by a one-column query. Any failure, including a null value, yields an
 * empty string rather than an exception.
 */
#region Usings

using System;
using System.Management;

#endregion

namespace EvvoVik.Utils
{
    /// <summary>
    /// Device Information（using for LID api）
    /// </summary>
    public class DeviceInfo
    {
        /// <summary>
        /// Machine type（Model Number）
        /// </summary>
        /// <returns>Nullable or empty</returns>
        public static string GetModelNumber()
        {
            return PerformWMIQuery("model", "Win32_ComputerSystem");
        }

        /// <summary>
        /// Serial Number
        /// </summary>
        /// <returns>Nullable or empty</returns>
        public static string GetSerialNumber()
        {
            return PerformWMIQuery("SerialNumber", "Win32_BIOS");
        }

        /// <summary>
        /// WMI Query「SELECT SerialNumber FROM Win32_BIOS」
        /// </summary>
        /// <returns>Nullable or empty</returns>
        private static string PerformWMIQuery(string name, string nameSpace)
        {
            //The result of query
            string queryResult = string.Empty;

            try
            {
                // The query is built as SELECT name FROM nameSpace, so GetSerialNumber runs SELECT
                // SerialNumber FROM Win32_BIOS and gets back only that property.
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT " + name + " FROM " + nameSpace))
                {
                    using (ManagementObjectCollection results = searcher.Get())
                    {
                        if (results.Count > 0)
                        {
                            foreach (ManagementObject mo in results)
                            {
                                if (mo.Properties.Count > 0)
                                {
                                    foreach (PropertyData objData in mo.Properties)
                                    {
                                        // A null Value throws here, and the catch turns that into
                                        // an empty string.
                                        queryResult = objData.Value.ToString();
                                        break;
                                    }
                                }

                                // Only the first object is used; any further instances are
                                // ignored.
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                //Do nothing
                queryResult = string.Empty;
            }

            return queryResult;
        }
    }
}

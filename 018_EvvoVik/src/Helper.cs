using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;

namespace EvvoVik
{
    /// <summary>
    /// Small values the ID service requests carry: the calling source, the client address, the
    /// program version and times.
    /// </summary>
    public static class Helper
    {
        private const int NameMaxLength = 30;

        /// <summary>
        /// The "source" parameter: the application id, followed by the operation when there is one.
        /// </summary>
        public static string GetSourceName(string operation)
        {
            return string.IsNullOrEmpty(operation) ? Constants.appID : Constants.appID + "_" + operation;
        }

        /// <summary>
        /// The first IPv4 address of this machine, or an empty string.
        /// </summary>
        public static string GetIpAddress()
        {
            try
            {
                IPAddress address = Dns.GetHostAddresses(Dns.GetHostName()).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
                return address?.ToString() ?? string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        public static string SubstringNameMaxLength(string name)
        {
            return name != null && name.Length > NameMaxLength ? name.Substring(0, NameMaxLength) : name;
        }

        public static object FindObjectInDictionary(IDictionary<string, object> dict, string key)
        {
            object value;
            return dict != null && dict.TryGetValue(key, out value) ? value : null;
        }

        /// <summary>
        /// Local time now, as its ticks.
        /// </summary>
        public static string GetTimeNow()
        {
            return DateTime.Now.Ticks.ToString();
        }

        public static string GetCurrentVersion()
        {
            return (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version.ToString();
        }

        public static bool IsZHCNLang()
        {
            return CultureInfo.CurrentUICulture.Name.Equals("zh-CN", StringComparison.OrdinalIgnoreCase);
        }
    }
}

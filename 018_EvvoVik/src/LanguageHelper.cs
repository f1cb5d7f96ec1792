using System.Globalization;

namespace EvvoVik
{
    public static class LanguageHelper
    {
        /// <summary>
        /// The UI language with its region, such as "en-US".
        /// </summary>
        public static string GetCurrentLangWithRegion()
        {
            return CultureInfo.CurrentUICulture.Name;
        }
    }
}

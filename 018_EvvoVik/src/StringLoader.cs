using EvvoVik.Properties.Languages;

namespace EvvoVik
{
    /// <summary>
    /// The account views' texts from EvvoVik.Properties.Languages.Resources, by name.
    /// </summary>
    public class StringLoader
    {
        public static StringLoader Instance { get; } = new StringLoader();

        /// <summary>
        /// The text, or the key itself when there is no such string.
        /// </summary>
        public string GetString(string key)
        {
            return Resources.ResourceManager.GetString(key, Resources.Culture) ?? key;
        }

        /// <summary>
        /// The text shown when the ID service cannot be reached.
        /// </summary>
        public string GetInternetDisconnection()
        {
            return Resources.HttpCannotConnection;
        }
    }
}

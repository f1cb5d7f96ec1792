using Newtonsoft.Json;

namespace DataMigration.Utilities.Helper
{
    /// <summary>
    /// JSON text of the objects that travel over the pipe and the LAN command channel.
    /// </summary>
    public static class JsonHelper
    {
        public static string ToJson<T>(this T obj)
        {
            return JsonConvert.SerializeObject(obj);
        }

        public static T FromJson<T>(this string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}

/*
 * JSON model for a device's online status, written with the one-letter keys d, t and s. Status
 * takes the EStatus numbers 0 and 1, and ToString returns this JSON.
 */
using Newtonsoft.Json;
using DataMigration.Utilities.Helper;

namespace EvvoVik.EvritraAccountUKI
{
   public class PCParingStatus
    {
        [Newtonsoft.Json.JsonProperty(PropertyName = "d")]
        public string DeviceID { set; get; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "t")]
        public long UpdatedTime { set; get; }
        /// <summary>
        /// 0 表示下线 ， 1 表示上线
        /// </summary>

        [Newtonsoft.Json.JsonProperty(PropertyName = "s")]
        public int Status { set; get; }

        public enum EStatus
        {
            off_line = 0,
            on_line,
        }

        public override string ToString()
        {
            return JsonHelper.ToJson<PCParingStatus>(this);
        }

    }

}

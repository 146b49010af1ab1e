/*
 * Serializes as a generic JSON envelope with the keys code, msg and data, where data has the type
 * argument's type.
 */
using Newtonsoft.Json;

namespace EvmeTor.DataService.vposDataUploadService.Model
{
    public class SignalRProtocol<T>
    {
        [JsonProperty("code")]
        public int Code { get; set; }

        [JsonProperty("msg")]
        public string Msg { get; set; }

        [JsonProperty("data")]
        public T Data { get; set; }
    }
}

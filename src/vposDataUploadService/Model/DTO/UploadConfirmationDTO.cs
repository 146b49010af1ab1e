/*
 * Carries an upload confirmation under the JSON keys shown; MarketServiceImpl joins cloud_url and
 * endpoint into a URL and posts request_body there.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EvmeTor.DataService.vposDataUploadService.Model.DTO
{
    public class UploadConfirmationDTO
    {
        [JsonProperty("cloud_url")]
        public string CloudUrl { get; set; }

        [JsonProperty("endpoint")]
        public string Endpoint { get; set; }

        [JsonProperty("request_body")]
        public JObject RequestBody { get; set; }

        [JsonProperty("mkt_id")]
        public long MarketId { get; set; }
    }
}

/*
 * Holds one store's settings, parsed by Program from config.json, whose keys match these property
 * names. mqttPort is kept as text, and enableMqtt is null when its key is absent.
 */
using EvmeTor.Market.Core;

namespace EvmeTor.DataService.vposDataUploadService.Configuration
{
    public class GlobalConfiguration : MGConfig
    {
        public long store_id { get; set; }
        public string store_name { get; set; }
        public string kafkaServerIp { get; set; }
        public string mqttHost { get; set; }
        public string mqttPort { get; set; }
        public bool? enableMqtt { get; set; }
        /// <summary>
        /// Milliseconds between the checks of the background loop.
        /// </summary>
        public int interval { get; set; }
    }
}

using EvmeTor.DataService.vposDataUploadService.Configuration;
using Newtonsoft.Json.Linq;

namespace EvmeTor.DataService.vposDataUploadService.Logic.Monitor
{
    public abstract class BaseServiceMonitor : ServiceMonitor
    {
        protected GlobalConfiguration _config;

        /// <summary>
        /// The store of the settings, or null before the settings arrive.
        /// </summary>
        protected JObject GetStoreInfo()
        {
            if (_config == null)
            {
                return null;
            }
            return new JObject
            {
                { "store_id", _config.store_id },
                { "store_name", _config.store_name }
            };
        }
    }
}

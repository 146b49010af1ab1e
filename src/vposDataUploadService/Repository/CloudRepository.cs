/*
 * Keeps the settings passed to SetConfig, replacing any earlier ones.
 */
using EvmeTor.Market.Core;

namespace EvmeTor.DataService.vposDataUploadService.Repository
{
    public class CloudRepository
    {
        private MGConfig config;

        public void SetConfig(MGConfig config)
        {
            this.config = config;
        }
    }
}

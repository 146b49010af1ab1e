using EvmeTor.DataService.vposDataUploadService;
using EvmeTor.DataService.vposDataUploadService.Configuration;

namespace EvmeTor.Market.Context
{
    /// <summary>
    /// Holds the service monitor of the program and hands the settings on to it.
    /// </summary>
    public class SignalRClient
    {
        public static readonly SignalRClient Instance = new SignalRClient();

        private ServiceMonitor monitor;

        public void Init(ServiceMonitor monitor)
        {
            this.monitor = monitor;
        }

        public void RefreshConfiguration(GlobalConfiguration config)
        {
            monitor?.RefreshConfiguration(config);
        }
    }
}

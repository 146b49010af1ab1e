/*
 * Declares the operations of a middleware client: three SendPlainText overloads, configuration
 * refresh and loading, status and information reports, a clock-in and two dispose calls.
 * ClockInJob calls OnClockIn, and SignalRClient forwards RefreshConfiguration.
 */
using EvmeTor.DataService.vposDataUploadService.Configuration;
using EvmeTor.DataService.vposDataUploadService.Enums;
using EvmeTor.Market.Core;

namespace EvmeTor.DataService.vposDataUploadService
{
    /// <summary>
    /// A client of the message middleware that reports to the client monitor.
    /// </summary>
    public abstract class ServiceMonitor
    {
        public abstract void SendPlainText(string msg);

        public abstract void SendPlainText(string key, string msg);

        public abstract void SendPlainText(string topic, string key, string msg);

        public abstract void Dispose();

        public abstract void RefreshConfiguration(GlobalConfiguration config);

        public abstract void DisposeCurrent();

        public abstract void ReportStatus(ServiceStatus status);

        public abstract void ReportInformation(string msg);

        public abstract void OnClockIn();

        public abstract MGConfig LoadConfig();
    }
}

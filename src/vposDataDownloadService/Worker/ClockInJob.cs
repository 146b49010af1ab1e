/*
 * A Quartz job that takes the ServiceMonitor stored under "imClient" in the merged job data map
 * and calls OnClockIn on each firing, completing synchronously.
 */
using EvmeTor.DataService.vposDataUploadService;
using Quartz;
using System.Threading.Tasks;

namespace EvmeTor.DataService.vposDataDownloadService.Worker
{
    public class ClockInJob : IJob
    {
        public Task Execute(IJobExecutionContext context)
        {
            var imClient = (ServiceMonitor)context.MergedJobDataMap["imClient"];
            imClient.OnClockIn();
            return Task.CompletedTask;
        }
    }
}

/*
 * Starts the download service from config.json beside the program and runs until Ctrl+C. It then
 * asks the task to stop and waits a bounded time.
 */
using EvmeTor.DataService.vposData;
using EvmeTor.DataService.vposDataDownloadService.Worker;
using EvmeTor.DataService.vposDataUploadService.Configuration;
using EvmeTor.Market.Assist.Service;
using EvmeTor.Market.Common.Util;
using System;
using System.IO;
using System.Threading;

namespace EvmeTor.DataService.vposDataDownloadService
{
    public static class Program
    {
        private const string TAG = "Program";

        public static void Main(string[] args)
        {
            var settings = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json");
            // Read from the program's base directory rather than the working directory; a missing
            // or unreadable file throws before anything starts.
            var config = JSON.ParseObject<GlobalConfiguration>(File.ReadAllText(settings));
            var exit = new ManualResetEventSlim(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                // Cancelling the key press keeps the process alive so that the stop sequence below
                // can run.
                e.Cancel = true;
                exit.Set();
            };
            var task = Start(config);
            exit.Wait();
            Log.i(TAG, "Stopping.");
            // Waits at most 10 s for Execute to finish; the result is ignored, and shutdown
            // carries on either way.
            task.Cancel(10000);
            // OnPostExecute hands the stops of the consumers and of MQTT to the thread pool
            Thread.Sleep(1000);
        }

        public static ConsumeKafkaMessageTask Start(GlobalConfiguration config)
        {
            var task = new ConsumeKafkaMessageTask();
            // Start returns the task itself so that both Main and the test fixture can cancel it
            // later.
            new DataServiceBuilder().AutoStartUp(true).DependOn(new MQDataService(task, config)).Build();
            return task;
        }
    }
}

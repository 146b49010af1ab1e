/*
 * Runs one AsyncTaskOfAndroid with its settings on the caller's thread, logging its start, its end
 * and any exception.
 */
using EvmeTor.Market.Common.Util;
using EvmeTor.Market.Core;
using EvmeTor.Market.Core.Task;
using System;

namespace EvmeTor.Market.Assist.Service
{
    /// <summary>
    /// The data service: runs the task it is given with its settings.
    /// </summary>
    public class MQDataService
    {
        private const string TAG = "MQDataService";
        private readonly AsyncTaskOfAndroid<string, int, bool> task;
        private readonly MGConfig config;

        public MQDataService(AsyncTaskOfAndroid<string, int, bool> task, MGConfig config)
        {
            this.task = task;
            this.config = config;
        }

        public void OnStartup()
        {
            Log.i(TAG, "Data service starting.");
            try
            {
                // Blocks until the task's DoInBackground returns, so OnStartup returns only then;
                // an exception is logged and swallowed, and "stopped" is logged only on a normal
                // end.
                task.Execute(config);
                Log.i(TAG, "Data service stopped.");
            }
            catch (Exception ex)
            {
                Log.e(TAG, "Data service failed: " + ex);
            }
        }
    }
}

/*
 * Keeps a per-store queue of pending downloads as a file in the program's base directory, with one
 * JSON-serialized InCsMsgBO per line. The constructor fixes the file from the store id, and
 * AddPendingRecord appends to it.
 */
using EvmeTor.DataService.vposDataUploadService.Configuration;
using EvmeTor.DataService.vposDataUploadService.Model.BO;
using EvmeTor.Market.Common.Util;
using EvmeTor.Market.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace EvmeTor.DataService.vposDataUploadService.Service.Impl
{
    /// <summary>
    /// The pending-download queue of a store: a file beside the program, one record (JSON) a line.
    /// </summary>
    public class ProcessInMsgServiceImpl : ProcessInMsgService
    {
        private const string TAG = "ProcessInMsgService";
        /// <summary>
        /// Static, so that every instance in the process, including two for the same store and
        /// file, appends in turn rather than interleaving.
        /// </summary>
        private static readonly object queueLock = new object();
        private readonly string queueFile;

        public ProcessInMsgServiceImpl(MGConfig config)
        {
            // The settings must be a GlobalConfiguration, or the cast throws InvalidCastException.
            var storeId = ((GlobalConfiguration)config).store_id;
            // Store 5001 gives "pending-download-5001.queue".
            queueFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, $"pending-download-{storeId}.queue");
        }

        public bool AddPendingRecord(List<InCsMsgBO> items)
        {
            try
            {
                lock (queueLock)
                {
                    // Creates the file if missing and adds one line per item; an empty list
                    // appends nothing, still logs "0 record(s)" and returns true.
                    File.AppendAllLines(queueFile, items.Select(JSON.ToJSONString));
                }
            }
            catch (IOException ex)
            {
                // Only IOException is turned into false; other failures, such as a denied file,
                // propagate to the caller.
                Log.e(TAG, "Pending-download queue not written: " + ex.Message);
                return false;
            }
            Log.i(TAG, $"{items.Count} record(s) queued for download in {queueFile}.");
            return true;
        }
    }
}

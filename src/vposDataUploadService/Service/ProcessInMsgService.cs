using EvmeTor.DataService.vposDataUploadService.Model.BO;
using System.Collections.Generic;

namespace EvmeTor.DataService.vposDataUploadService.Service
{
    public interface ProcessInMsgService
    {
        /// <summary>
        /// Keeps the records in the pending-download queue.
        /// </summary>
        bool AddPendingRecord(List<InCsMsgBO> items);
    }
}

namespace EvmeTor.DataService.vposDataUploadService.Model.BO
{
    /// <summary>
    /// A store message waiting in the pending-download queue.
    /// </summary>
    public class InCsMsgBO
    {
        public string Data { get; set; }
        public string Status { get; set; }
        public int StoreId { get; set; }
    }
}

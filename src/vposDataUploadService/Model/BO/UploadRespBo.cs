namespace EvmeTor.DataService.vposDataUploadService.Model.BO
{
    /// <summary>
    /// An item of client-messages marked "is_upload_resp".
    /// </summary>
    public class UploadRespBo
    {
        public long mc_aid { get; set; }
        public string mc_data { get; set; }
        public string mc_status { get; set; }
        public string mc_mkt_id { get; set; }
        public bool is_upload_resp { get; set; }
    }
}

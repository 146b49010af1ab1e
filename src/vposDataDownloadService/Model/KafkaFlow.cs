/*
 * Bundles what one Kafka subscription needs: a handler for the raw message, a reply handler taking
 * client, key and message, and the group and client ids.
 */
using EvmeTor.DataService.vposDataUploadService;
using System;

namespace EvmeTor.DataService.vposDataDownloadService.Model
{
    public class KafkaFlow
    {
        /// <summary>
        ///  要消费的信息 返回操作是否成功
        /// </summary>
        public Func<string, bool> ConsumptionActionHandler;
        public Func<ServiceMonitor, string, string, bool> ReplyHandler;
        public string groupId;
        public string clientId;
    }


}

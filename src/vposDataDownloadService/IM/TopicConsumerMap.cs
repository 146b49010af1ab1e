/*
 * Maps inbound Kafka topic names to consumer functions that take the raw message text and return
 * whether it was handled. Both registered consumers only echo the message to the console and the
 * log, then report success.
 */
using EvmeTor.Market.Common.Util;
using System;
using System.Collections.Generic;

namespace EvmeTor.DataService.vposDataDownloadService.IM
{
    public class TopicConsumerMap
    {
        private const string TAG = "TopicConsumerMap";

        public const string TOPIC_APP_DATASERVICE_VPOSDATA_PING = "app-dataservice-vposdata-ping";

        public const string TOPIC_APP_DATASERVICE_VPOSDATA_UPLOAD_CONFIRMATION = "app-dataservice-vposdata-upload-confirmation";


        private static readonly Dictionary<string, Func<string, bool>> TopicConsumerDict = new Dictionary<string, Func<string, bool>>()
        {
            { TOPIC_APP_DATASERVICE_VPOSDATA_UPLOAD_CONFIRMATION, UploadConfirmationConsumer },
            { TOPIC_APP_DATASERVICE_VPOSDATA_PING, PingConsumer }
        };

        private static bool PingConsumer(string msg)
        {
            Console.WriteLine(msg);
            Log.i(TAG, "Receive ping message: " + msg);
            return true;
        }

        private static bool UploadConfirmationConsumer(string msg)
        {
            Console.WriteLine(msg);
            Log.i(TAG, "Receive message: " + msg);

            return true;
        }


        /// <summary>
        /// Looks the topic up in the fixed table. An unregistered topic yields null rather than
        /// throwing, so callers must cope with a missing consumer.
        /// </summary>
        public static Func<string, bool> LetConsumer(string topic)
        {
            if (TopicConsumerDict.ContainsKey(topic))
            {
                return TopicConsumerDict[topic];
            }
            return null;
        }

    }
}

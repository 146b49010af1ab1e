/*
 * Maps reply topic names to handlers that answer inbound monitor messages, and adds two helpers
 * that send replies directly. Each handler receives the ServiceMonitor client, the message key and
 * the raw message text, reads the store id from the client's configuration, and answers through a
 * MonitorResult chain. The upload-confirmation handler validates the message, forwards it to
 * MarketServiceImpl and replies with either the service response or an error text. The pong
 * handler replies with a success. LetProducer is the lookup ConsumeKafkaMessageTask uses when
 * wiring its consumers.
 */
using EvmeTor.DataService.vposDataUploadService;
using EvmeTor.DataService.vposDataUploadService.Configuration;
using EvmeTor.DataService.vposDataUploadService.Exceptions;
using EvmeTor.DataService.vposDataUploadService.Model.DTO;
using EvmeTor.DataService.vposDataUploadService.Service.Impl;
using EvmeTor.Market.Common.Util;
using EvmeTor.Market.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace EvmeTor.DataService.vposDataDownloadService.IM
{
    public static class TopicProducerMap
    {
        private const string TAG = "TopicProducerMap";

        public const string TOPIC_APP_DATASERVICE_VPOSDATA_PING_REPLY = "app-dataservice-vposdata-pong";

        public const string TOPIC_APP_DATASERVICE_VPOSDATA_UPLOAD_CONFIRMATION_REPLY = "app-dataservice-vposdata-upload-confirmation-reply";

        private static readonly Dictionary<string, Func<ServiceMonitor, string, string, bool>> TopicProducerDict = new Dictionary<string, Func<ServiceMonitor, string, string, bool>>()
        {
            { TOPIC_APP_DATASERVICE_VPOSDATA_UPLOAD_CONFIRMATION_REPLY, OnReplyUploadConfirmation },
            { TOPIC_APP_DATASERVICE_VPOSDATA_PING_REPLY, PongProducer }
        };

        private static bool OnReplyUploadConfirmation(ServiceMonitor imClient, string key, string fromMsg)
        {
            var storeConfig = (GlobalConfiguration)imClient.LoadConfig();
            var marketId = storeConfig.store_id;
            MarketServiceImpl marketService = new MarketServiceImpl();
            String cloudUrl = null;
            String endpoint = null;
            JToken requestBody = null;
            // The key is the fallback trace id and is kept only when the message is not parseable
            // JSON. Parsed JSON without a traceId field gives an empty trace id: for example,
            // fromMsg "{}" replies with trace_id "" rather than the key.
            var traceId = key;
            try
            {
                var jsonObject = JObject.Parse(fromMsg);
                traceId = jsonObject.SelectToken("$.traceId")?.ToObject<string>() ?? string.Empty;
            }
            catch (JsonReaderException)
            {
                Log.e(TAG, "'traceId' not found.");
            }

            // Shared settings are applied once here, with the status preset to SERVICE_REPORT_ERR,
            // so each early-exit reply below only adds its own message. The success path overrides
            // the status at the end.
            var monitorResult = MonitorResult.CreateBuilder().Build();
            monitorResult.WithImClient(imClient)
                .ProcessAction(MonitorAction.CLICK_UPLOAD_CONFIRMATION)
                .SubscribeTopic(TOPIC_APP_DATASERVICE_VPOSDATA_PING_REPLY)
                .Trace(traceId)
                .SpecifyClient(key)
                .FromMarket(marketId)
                .StatusCode(MonitorResultCode.SERVICE_REPORT_ERR)
                ;
            // The message is parsed a second time. Here any exception, not only
            // JsonReaderException, becomes an error reply and a false result.
            try
            {
                var jsonObject = JObject.Parse(fromMsg);
                cloudUrl = jsonObject.SelectToken("$.cloud_url")?.ToObject<string>() ?? string.Empty;
                endpoint = jsonObject.SelectToken("$.endpoint")?.ToObject<string>() ?? string.Empty;
                requestBody = jsonObject.SelectToken("$.request_body");
            }
            catch (Exception e)
            {
                monitorResult.ReportMessage("Invalid json format.\r\n"+e.Message).Reply();
                return false;
            }
            // Missing fields were coalesced to empty strings above, so this one test rejects both
            // absent and empty cloud_url or endpoint.
            if (string.IsNullOrEmpty(cloudUrl) || string.IsNullOrEmpty(endpoint))
            {
                var replyErr = "Invalid parameters from client monitor message.\r\nPlease verify the parameters passed by the upload confirmation feature.";
                monitorResult.ReportMessage(replyErr).Reply();

                return false;
            }
            // SelectToken returns null when request_body is absent, and that case is rejected here
            // before the DTO is built.
            if (requestBody == null)
            {
                var replyErr = "Invalid 'request_body' from client monitor message.\r\nThe request body cannot be null. ";
                monitorResult.ReportMessage(replyErr).Reply();
                return false;
            }
            // The whole message is deserialized into the DTO. Its market id is then overwritten
            // with the configured store id, which is also added to the request body as mkt_id.
            var uploadConfirmationDto = JSON.ParseObject<UploadConfirmationDTO>(fromMsg);
            uploadConfirmationDto.MarketId = marketId;
            if (uploadConfirmationDto.RequestBody != null)
            {
                uploadConfirmationDto.RequestBody.Add("mkt_id", marketId);
            }
            JObject respJson = null;
            // Only WebApiException is turned into an error reply; any other exception from the
            // service call leaves this method.
            try
            {
                respJson = marketService.OnUploadConfirmation(uploadConfirmationDto);
            }
            catch (WebApiException webApiEx)
            {
                var replyErr = "Web API Exception occurred while processing upload confirmation: " + webApiEx.Message;
                monitorResult.ReportMessage(replyErr).Reply();
                return false;
            }
            // A null response that comes without an exception is still reported as a failure.
            if (respJson == null)
            {
                monitorResult.ReportMessage("Failed to process upload confirmation message.").Reply();
                return false;
            }

            // The success reply attaches the service response as the result field and switches the
            // status to SUCCESS.
            monitorResult.SetData(respJson)
                .StatusCode(MonitorResultCode.SUCCESS)
                .ReportMessage("Upload Confirmation completed.")
                .Reply();
            return true;

        }


        /// <summary>
        /// Uses the same trace id fallback as the upload handler, but the reply is a success with
        /// no result data, and the method always returns true.
        /// </summary>
        private static bool PongProducer(ServiceMonitor imClient, string key, string fromMsg)
        {
            var storeConfig = (GlobalConfiguration)imClient.LoadConfig();
            var marketId = storeConfig.store_id;
            var monitorResult = MonitorResult.CreateBuilder().Build();
            var traceId = key;
            try
            {
                var jsonObject = JObject.Parse(fromMsg);
                traceId = jsonObject.SelectToken("$.traceId")?.ToObject<string>() ?? string.Empty;
            }
            catch (JsonReaderException)
            {
                Log.e(TAG, "'traceId' not found.");
            }
            monitorResult.WithImClient(imClient)
                .ProcessAction(MonitorAction.CLICK_PING)
                .SubscribeTopic(TOPIC_APP_DATASERVICE_VPOSDATA_PING_REPLY)
                .Trace(traceId)
                .FromMarket(marketId)
                .StatusCode(MonitorResultCode.SUCCESS)
                .ReportMessage("Pong message.")
                .SpecifyClient(key)
                .Reply();
            return true;

        }

        /// <summary>
        /// A topic that is not in the table yields null rather than throwing.
        /// </summary>
        public static Func<ServiceMonitor, string, string, bool> LetProducer(string topic)
        {
            if (TopicProducerDict.ContainsKey(topic))
            {
                return TopicProducerDict[topic];
            }
            return null;
        }

        /// <summary>
        /// Reply to the Com.EvmeTor.Market.Client.Monitor
        /// 回复 监控
        /// </summary>
        /// <param name="imClient"></param>
        /// <param name="code"></param>
        /// <param name="message"></param>
        /// <param name="key">The message key. 消息标志</param>
        /// <param name="mktId">The market store id. 店铺ID</param>
        public static void OnReplyClientMonitor(ServiceMonitor imClient, int code, string message, string key, long mktId, JObject jsonObject = null)
        {
            // Builds the same envelope as MonitorResult.Reply, but status_code inside data is
            // always SUCCESS whatever code is passed, and the key doubles as the trace id. A
            // non-zero code only affects logging and the top-level code field.
            if (code != 0)
            {
                Log.e(TAG, message);
            }
            var dataJsonObject = new JObject
            {
                { "create_at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") },
                { "mkt_id", mktId },
                { "app_name", Application.ProductName },
                { "app_ver", Application.ProductVersion },
                { "result", jsonObject },
                { "status_code", (int)MonitorResultCode.SUCCESS },
                { "trace_id", key }
            };
            var replyJsonObject = new JObject
            {
                { "code", code },
                { "msg", message },
                { "data", dataJsonObject }
            };
            var jsonStr = replyJsonObject.ToString(Formatting.None);
            // The JSON is built before this check, so a null client simply drops the reply.
            if (imClient == null)
                return;
            imClient.SendPlainText(TOPIC_APP_DATASERVICE_VPOSDATA_PING_REPLY, key, jsonStr);

        }

        /// <summary>
        /// Sends the error form of the envelope, which has no result field. status_code is errCode
        /// when one is given, otherwise the numeric SERVICE_REPORT_ERR. For example, errCode 5
        /// gives status_code 5, while the top-level code stays whatever code was passed.
        /// </summary>
        public static void OnReplyErr2Client(ServiceMonitor imClient, int code, string message, string key, long mktId, int? errCode = null)
        {
            if (code != 0)
            {
                Log.e(TAG, message);
            }
            var dataJsonObject = new JObject
            {
                { "create_at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") },
                { "mkt_id", mktId },
                { "app_name", Application.ProductName },
                { "app_ver", Application.ProductVersion },
                { "status_code", errCode ?? (int)MonitorResultCode.SERVICE_REPORT_ERR },
                { "trace_id", key }
            };
            var jsonObject = new JObject
            {
                { "code", code },
                { "msg", message },
                { "data", dataJsonObject }
            };
            var jsonStr = jsonObject.ToString(Formatting.None);
            if (imClient == null)
                return;
            imClient.SendPlainText(TOPIC_APP_DATASERVICE_VPOSDATA_PING_REPLY, key, jsonStr);
        }

    }
}

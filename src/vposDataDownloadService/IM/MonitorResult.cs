/*
 * Builds a JSON status reply and sends it over a ServiceMonitor client. A caller gets an empty
 * MonitorResult from MonitorResultBuilder and chains setters, each of which stores one field and
 * returns the same instance. It then calls Reply, which wraps the stored values in a code/msg/data
 * envelope and publishes it to the stored topic under the stored key. Fields are kept after Reply,
 * so one configured instance can be given a new message or status and replied to again.
 */
using EvmeTor.DataService.vposDataUploadService;
using EvmeTor.Market.Common.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Windows.Forms;

namespace EvmeTor.DataService.vposDataDownloadService.IM
{
    public class MonitorResult
    {
        /// <summary>
        /// Stays null unless WithImClient is called. Reply then still builds the envelope but sends
        /// nothing.
        /// </summary>
        private ServiceMonitor _imClient = default;
        private MonitorAction _monitorAction;
        private string _replyTopic = default;
        private string _traceId = default;
        private long _mktId = default;
        private JObject _jsonObject;
        private MonitorResultCode _monitorResultCode;
        private const string TAG = "MonitorResult";

        public MonitorResult WithImClient(ServiceMonitor imClient)
        {
            this._imClient = imClient;
            return this;
        }


        public static MonitorResultBuilder CreateBuilder()
        {
            return new MonitorResultBuilder();
        }

        public MonitorResult ProcessAction(MonitorAction monitorAction)
        {
            this._monitorAction = monitorAction;
            return this;
        }

        public MonitorResult SetData(JObject jsonObject)
        {
            this._jsonObject = jsonObject;
            return this;
        }

        public MonitorResult Trace(string traceId)
        {
            this._traceId = traceId;
            return this;
        }

        public MonitorResult FromMarket(long mktId)
        {
            this._mktId = mktId;
            return this;
        }

        public MonitorResult StatusCode(MonitorResultCode resultCode)
        {
            this._monitorResultCode = resultCode;
            return this;
        }

        private string _message = default;

        public MonitorResult ReportMessage(string message)
        {
            this._message = message;
            return this;
        }

        private string _key;
        /// <summary>
        /// Specify a key for the specific middleware client
        /// </summary>
        /// <param name="key">client key</param>
        public MonitorResult SpecifyClient(string key)
        {
            this._key = key;
            return this;
        }

        /// <summary>
        /// A status whose numeric value is above zero is logged as an error with the current
        /// message before sending. The top-level code is the action, while status_code inside data
        /// carries the result status.
        /// </summary>
        public void Reply()
        {
            if ((int)_monitorResultCode > 0)
            {
                Log.e(TAG, _message);
            }
            var dataJsonObject = new JObject
            {
                { "create_at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") },
                { "mkt_id", _mktId },
                { "app_name", Application.ProductName },
                { "app_ver", Application.ProductVersion },
                { "result", _jsonObject },
                { "status_code", (int)_monitorResultCode },
                { "trace_id", _traceId },
            };
            var jsonObject = new JObject
            {
                { "code", (int)_monitorAction },
                { "msg", _message },
                { "data", dataJsonObject }
            };
            // The reply is serialized without indentation, so the whole reply is a single line of
            // text.
            var jsonStr = jsonObject.ToString(Formatting.None);

            this._imClient?.SendPlainText(this._replyTopic, _key, jsonStr);
        }

        /// <summary>
        /// This only stores the topic that Reply later publishes to; no subscription is made here.
        /// </summary>
        public MonitorResult SubscribeTopic(string replyTopic)
        {
            this._replyTopic = replyTopic;
            return this;
        }




    }

    public class MonitorResultBuilder
    {


        /// <summary>
        /// Returns a fresh instance with every field at its default, so each value must be set
        /// through the chained setters before Reply.
        /// </summary>
        public MonitorResult Build()
        {
            return new MonitorResult();
        }
    }

}

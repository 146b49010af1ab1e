/*
 * A background task that receives store messages from Kafka and queues them as pending records for
 * later download. It can also relay JSON from CloudErrorMsgService's after-merge callback to an
 * MQTT topic and schedule ClockInJob runs. ReloadConfiguration creates the KafkaMonitor with three
 * consumers (the download topic plus the ping and upload-confirmation topics from the topic maps)
 * and, when enabled, the MQTT client; OnPreExecute depends on that KafkaMonitor. OnPreExecute
 * builds the services and starts consumers, scheduler and MQTT on background tasks. DoInBackground
 * then waits until stop is set, and OnPostExecute shuts the same pieces down.
 */
using EvmeTor.DataService.vposData.Component.KafkaConsumer;
using EvmeTor.DataService.vposDataDownloadService.IM;
using EvmeTor.DataService.vposDataUploadService;
using EvmeTor.DataService.vposDataUploadService.Configuration;
using EvmeTor.DataService.vposDataUploadService.Model.BO;
using EvmeTor.DataService.vposDataUploadService.Repository;
using EvmeTor.DataService.vposDataUploadService.Service;
using EvmeTor.DataService.vposDataUploadService.Service.Impl;
using EvmeTor.Im.MqttKit;
using EvmeTor.Market.Common.Util;
using EvmeTor.Market.Context;
using EvmeTor.Market.Core;
using EvmeTor.Market.Core.Task;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quartz;
using Quartz.Impl;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace EvmeTor.DataService.vposDataDownloadService.Worker
{
    public class ConsumeKafkaMessageTask : AsyncTaskOfAndroid<string, int, bool>
    {
        private const string TAG = "ConsumeKafkaMessageTask";
        protected ProcessInMsgService processInMsgService;
        MqttService mqtt = null;
        private KafkaMonitor kafkaService;
        Func<string, bool> fnConsume;
        protected CloudRepository cloudRepository;
        const string MQTT_TOPIC_TO_WEBBKOFF = "web/backoffice/webbkoff/group/broadcast";
        /// <summary>
        /// Set from config in ReloadConfiguration, and gates both MQTT setup and teardown.
        /// </summary>
        private bool enableMqtt = false;
        private CloudErrorMsgService cloudErrorMsgService = null;
        private bool enableClockInFeature = false;
        /// <summary>
        /// Assigned by InitScheduler and shut down by ReleaseScheduler.
        /// </summary>
        IScheduler scheduler = null;
        public ConsumeKafkaMessageTask() : base()
        {
        }
        /// <summary>
        /// The loop only keeps the task alive, passing config.interval and a stop check to
        /// BlockingThread on each pass. Message handling runs in the Kafka consumers started by
        /// OnPreExecute.
        /// </summary>
        public override bool DoInBackground()
        {
            stop = false;
            while (!stop)
            {
                var config = (GlobalConfiguration)this.config;
                BlockingThread(config.interval, () => stop);
            }
            return true;
        }
        public override void ReloadConfiguration(MGConfig cfg)
        {
            base.ReloadConfiguration(cfg);
            var config = (GlobalConfiguration)cfg;

            var bootstrapServers = config.kafkaServerIp;
            string clientId = Convert.ToString(config.store_id);
            string mqttHost = config.mqttHost;
            // A port that doesn't parse falls back to 1883. For example, "abc" gives 1883, while
            // "0" parses to 0 and so disables MQTT through the mqttPort != 0 check below.
            var mqttPort = int.TryParse(config.mqttPort, out var port) ? port : 1883;
            string groupId = clientId;
            var kafkaTopic = KafkaMonitor.TOPIC_RECV_DOWNLOAD;//client-messages consumer -> broadcast        
            // All three consumers share this group name and receiver id, both derived from the
            // store id. For example, store_id 42 gives group "download-service-group-42", with
            // client id, group id and receiver id all "42".
            string groupName = "download-service-group-" + clientId;
            string receiverId = clientId;
            // Each reload replaces kafkaService with a new KafkaMonitor, and the SignalR client is
            // re-initialised with it below.
            kafkaService = new KafkaMonitor(bootstrapServers, clientId);
            // The download topic gets no reply handler. The ping and upload-confirmation topics
            // each pair a TopicConsumerMap consumer with the matching TopicProducerMap reply
            // handler.
            kafkaService.AddConsumer(kafkaTopic, groupName, receiverId, FnProcessConsumeMessage, null);
            kafkaService.AddConsumer(TopicConsumerMap.TOPIC_APP_DATASERVICE_VPOSDATA_PING, groupName, receiverId, TopicConsumerMap.LetConsumer(TopicConsumerMap.TOPIC_APP_DATASERVICE_VPOSDATA_PING), TopicProducerMap.LetProducer(TopicProducerMap.TOPIC_APP_DATASERVICE_VPOSDATA_PING_REPLY));
            kafkaService.AddConsumer(TopicConsumerMap.TOPIC_APP_DATASERVICE_VPOSDATA_UPLOAD_CONFIRMATION, groupName, receiverId, TopicConsumerMap.LetConsumer(TopicConsumerMap.TOPIC_APP_DATASERVICE_VPOSDATA_UPLOAD_CONFIRMATION), TopicProducerMap.LetProducer(TopicProducerMap.TOPIC_APP_DATASERVICE_VPOSDATA_UPLOAD_CONFIRMATION_REPLY));

            SignalRClient.Instance.Init(kafkaService);
            SignalRClient.Instance.RefreshConfiguration(config);
            enableMqtt = config.enableMqtt ?? false;
            // MQTT is created only when it is enabled, a host is set and the port is non-zero;
            // otherwise mqtt keeps its previous value.
            if (enableMqtt && !String.IsNullOrEmpty(mqttHost) && mqttPort != 0)
            {
                this.mqtt = new MqttService(mqttHost, mqttPort, groupId);
                // Inbound broadcasts on this topic are only logged with their size.
                this.mqtt.Subscribe(MQTT_TOPIC_TO_WEBBKOFF, (topic, message) =>
                {
                    Log.i(TAG, $"📨 (MQTT)Received message from topic '{topic}'. ↓" + TrafficDisplayUtil.GetSizeDesc(message));
                });
            }
        }

        /// <summary>
        /// Needs the kafkaService created by ReloadConfiguration. Consumers, the scheduler and MQTT
        /// are started on background tasks, so this method returns before any of them is running.
        /// </summary>
        public override void OnPreExecute()
        {
            base.OnPreExecute();
            this.processInMsgService = new ProcessInMsgServiceImpl(this.config);
            this.cloudErrorMsgService = new CloudErrorMsgServiceImpl();
            this.cloudRepository = new CloudRepository();
            this.cloudRepository.SetConfig(config);


            Task.Run(async () =>
            {
                await this.kafkaService.StartAllConsumerAsync();
            });

            if (enableClockInFeature)
            {
                Task.Run(async () => {
                    await Task.Delay(2000);
                    // Invoked after 2 seconds (2000 milliseconds).
                    await this.InitScheduler();
                });
            }


            // create and init mqtt  client
            if (enableMqtt && mqtt != null)
            {
                // The after-merge callback is registered only once ConnectAsyncWithAutoReconnect
                // has completed. The callback hands sending to another task and returns true at
                // once, so its caller does not wait on MQTT.
                Task.Run(async () =>
                {
                    await this.mqtt.ConnectAsyncWithAutoReconnect();
                    this.cloudErrorMsgService.SetAfterMergeInfo((json) =>
                    {
                        Task.Run(async () =>
                        {
                            await mqtt.SendBroadcastAsync(MQTT_TOPIC_TO_WEBBKOFF, json);
                            Log.i(TAG, $"📨 (MQTT)Send message to topic '{MQTT_TOPIC_TO_WEBBKOFF}'. ↑" + TrafficDisplayUtil.GetSizeDesc(json));
                        });
                        return true;
                    });
                });
            }
        }

        /// <summary>
        /// Shutdown calls are launched without awaiting, so this method returns while consumers,
        /// scheduler and MQTT may still be closing.
        /// </summary>
        public override void OnPostExecute()
        {
            kafkaService?.StopAllConsumerAsync();

            if (enableClockInFeature)
            {
                Task.Run(() => this.ReleaseScheduler());
            }

            if (enableMqtt)
            {
                Task.Run(async () =>
                {
                    if (this.mqtt != null)
                    {
                        await this.mqtt.DisposeAsync();
                    }
                });
            }
        }

        /// <summary>
        /// Returns true to mark the Kafka message as handled, even when it is skipped as malformed;
        /// the payload must be a JSON array. Entries flagged is_upload_resp go to
        /// CloudErrorMsgService as UploadRespBo, and the rest become InCsMsgBO records for the
        /// pending queue.
        /// </summary>
        public virtual bool FnProcessConsumeMessage(string receiveStr)
        {
            Console.WriteLine("================== kafka receive message ================");
            Console.WriteLine(receiveStr);
            Console.WriteLine("=========================================================");
            Log.i(TAG, "(Kafka)Received message. ↓" + TrafficDisplayUtil.GetSizeDesc(receiveStr));
            JArray jsonArray = null;
            try
            {
                jsonArray = JArray.Parse(receiveStr);
            }
            catch (Exception ex)
            {
                Log.e(TAG, $"Incorrect format. Skip this content information.\r\n{ex.Message}");
                return true;
            }


            if (jsonArray == null)
                return true;
            // 获取需要的内容消息
            var uploadRespTokenList = jsonArray.Where(tk =>
            {
                var isUploadResp = tk.SelectToken("$.is_upload_resp")?.ToObject<bool>() ?? false;
                return isUploadResp;
            }).ToList();
            if (uploadRespTokenList != null && uploadRespTokenList.Count > 0)
            {
                // The matching tokens are re-serialized as one array so the JSON helper can
                // deserialize them into a list of UploadRespBo.
                var respStr = new JArray(uploadRespTokenList).ToString();
                var uploadRespList = JSON.ParseObject<List<UploadRespBo>>(respStr);
                cloudErrorMsgService.OnProcessUploadedResponses(uploadRespList);
            }

            var messageTokenList = jsonArray.Where(tk =>
            {
                var isUploadResp = tk.SelectToken("$.is_upload_resp")?.ToObject<bool>() ?? false;
                return !isUploadResp;
            }).ToList();
            if (messageTokenList == null || messageTokenList.Count == 0)
            {
                return true;
            }
            // Each remaining entry must carry mc_data as a JSON object string, plus mc_aid,
            // mc_status and mc_mkt_id; a missing field or a non-numeric store id throws out of
            // this method. For example, mc_data "{\"a\":1}", mc_aid 7 and mc_mkt_id "42" give Data
            // {"a":1,"mc_aid":7} as indented text and StoreId 42.
            var inCsMsgBoList = messageTokenList.Select(jtoken =>
            {
                var data = jtoken.SelectToken("$.mc_data").ToObject<string>();
                var mc_aid = jtoken.SelectToken("$.mc_aid").ToObject<long>();
                var dataJObject = JObject.Parse(data);
                dataJObject.Add("mc_aid", mc_aid);
                var newData = dataJObject.ToString();
                var status = jtoken.SelectToken("$.mc_status").ToObject<string>();
                var mktId = jtoken.SelectToken("$.mc_mkt_id").ToObject<string>();
                return new InCsMsgBO()
                {
                    Data = newData,
                    Status = status,
                    StoreId = Convert.ToInt32(mktId)
                };
            }).ToList();
            return OnProcessConsumeMsg(inCsMsgBoList);
        }


        /// <summary>
        /// A virtual hook: the boolean from AddPendingRecord becomes the consume result for the
        /// whole batch.
        /// </summary>
        public virtual bool OnProcessConsumeMsg(List<InCsMsgBO> items)
        {
            // 预处理数据 - 将消息存储入“待下载”队列，待定时执行下载
            return processInMsgService.AddPendingRecord(items);
        }


        /// <summary>
        /// 初始化定时任务管理器
        /// </summary>
        private async Task InitScheduler()
        {
            // Quartz's own logging is switched off before the scheduler is created.
            Quartz.Logging.LogProvider.IsDisabled = true;
            // The scheduler gets one ClockInJob, which receives the KafkaMonitor under the key
            // imClient through its JobDataMap. The job is fired by four daily cron triggers and
            // one trigger that fires immediately.
            try
            {

                // 1. 实例化作业管理器对象
                ISchedulerFactory factory = new StdSchedulerFactory();
                // 2. 创建作业管理器
                scheduler = await factory.GetScheduler();
                // 3. 开始作业
                await scheduler.Start();

                // 4. 定义作业对象和传递参数
                var job = JobBuilder.Create<ClockInJob>()
                    .WithIdentity("clockInJob", "group1")
                    .UsingJobData(new JobDataMap
                    {
                    { "imClient", kafkaService }
                    })
                    .Build();

                // 5. 定义触发器
                var trigger1 = TriggerBuilder.Create()
                    .WithIdentity("trigger9am", "group1")
                    .WithCronSchedule("0 0 9 ? * *") // 每天早上9点，秒 分 时 日 月 周
                    .Build();

                var trigger2 = TriggerBuilder.Create()
                 .WithIdentity("trigger12_30pm", "group1")
                 .WithCronSchedule("0 30 12 ? * *") // 每天下午12点半
                 .Build();

                var trigger3 = TriggerBuilder.Create()
                    .WithIdentity("trigger5_30pm", "group1")
                    .WithCronSchedule("0 30 17 ? * *") // 每天下午5点半
                    .Build();
                var testTrigger = TriggerBuilder.Create()
                   .WithIdentity("trigger6_test", "group1")
                   .WithCronSchedule("0 06 13 ? * *") // 每天下午1点06分
                   .Build();

                // A repeat count of 0 makes this trigger fire exactly once, as soon as the job is
                // scheduled, in addition to the cron times. ScheduleJob is then called with
                // replace set to true, so scheduling again replaces an existing job and triggers
                // with the same identities.
                var firstTrigger = TriggerBuilder.Create()
                    .WithIdentity("first_test", "group1")
                    .StartNow()
                    .WithSimpleSchedule(x => x
                        .WithRepeatCount(0)) // 一次触发
                    .Build();

                // 6. 将作业和触发器加入作业管理器
                await scheduler.ScheduleJob(job, new List<ITrigger> { trigger1, trigger2, trigger3, testTrigger, firstTrigger }, true);
            }
            catch (Exception ex)
            {
                Log.e(TAG, $"Check-in has error. [{ex.Message}]");
                // The error is logged and rethrown, so the success log below runs only when
                // scheduling completed.
                throw;
            }

            Log.i(TAG, "The scheduler has been started.");

            Console.WriteLine("调度器已启动，按任意键退出...");
        }

        private async Task ReleaseScheduler()
        {
            // 关闭作业管理器（该方法将同时等待传入关闭的所有作业都完成。建议使用异步版本）
            await scheduler?.Shutdown();
        }



    }
}

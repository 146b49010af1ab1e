/*
 * Builds a message-queue data service and runs a Kafka-based monitor for a point-of-sale client.
 * DataServiceBuilder is a fluent builder: each setter stores one value and returns the same
 * builder, and Build returns the MQDataService, first scheduling its OnStartup on the thread pool
 * when auto-startup is on. KafkaMonitor keeps a topic-to-flow map filled by AddConsumer;
 * StartAllConsumerAsync starts one consume loop per registered topic, and all loops share one
 * CancellationTokenSource that StopAllConsumerAsync cancels and resets. Status, report and
 * clock-in messages are wrapped in a SignalRProtocol envelope, serialized to JSON and produced to
 * Kafka with a string key that consumers filter on.
 */
using EvmeTor.Market.Assist.Service;
using System.Threading.Tasks;

namespace EvmeTor.DataService.vposData
{
    public class DataServiceBuilder : IDataServiceBuilder
    {
        private System.Action fnInitData;

        /// <summary>
        /// Returned by Build. It stays null until DependOn is called; Build then returns null, and
        /// the null-conditional call makes auto-startup do nothing.
        /// </summary>
        private MQDataService dataService ;
        /// <summary>
        /// Defaults to false, so Build only returns the service and does not start it unless
        /// AutoStartUp(true) was called first.
        /// </summary>
        private bool autoStartup = false;
        public DataServiceBuilder()
        {
         
        }

        /// <summary>
        /// The order relative to DependOn does not matter, because both values are read only when
        /// Build runs.
        /// </summary>
        public DataServiceBuilder AutoStartUp(bool enable)
        {
            autoStartup = enable;
            return this;
        }

        /// <summary>
        /// Stores the callback and returns this builder for chaining; a second call replaces the
        /// first callback.
        /// </summary>
        public DataServiceBuilder OnTriggerInitData(System.Action fn)
        {
            this.fnInitData = fn;
            return this;
        }

        public DataServiceBuilder DependOn(MQDataService dataService)
        {
            this.dataService = dataService;
            return this;
        }

        /// <summary>
        /// OnStartup runs on a thread-pool task that is not awaited, so Build returns at once and
        /// startup may still be running when the caller first uses the service. Calling Build twice
        /// with auto-startup on schedules OnStartup twice.
        /// </summary>
        public MQDataService Build()
        {
            if (autoStartup)
            {
                Task.Run(() =>
                {
                    dataService?.OnStartup();
                });
            }
            return dataService;
        }
    }

    #region Kafka
    namespace Component.KafkaConsumer
    {
        using Confluent.Kafka;
        using EvmeTor.DataService.vposDataDownloadService.Model;
        using EvmeTor.DataService.vposDataUploadService;
        using EvmeTor.DataService.vposDataUploadService.Configuration;
        using EvmeTor.DataService.vposDataUploadService.Enums;
        using EvmeTor.DataService.vposDataUploadService.Logic.Monitor;
        using EvmeTor.DataService.vposDataUploadService.Model;
        using EvmeTor.Market.Common.Util;
        using EvmeTor.Market.Core;
        using EvmeTor.Im.MqttKit;
        using EvmeTor.Ming.Core;
        using Newtonsoft.Json.Linq;
        using System;
        using System.Collections.Generic;
        using System.Security.Cryptography;
        using System.Threading;
        using System.Threading.Tasks;
        using System.Windows.Forms;



        /// <summary>
        /// Extends BaseServiceMonitor with Kafka transport. The host and SASL fields feed every
        /// consumer and producer config, so they must hold their final values before the
        /// constructor builds the configs.
        /// </summary>
        public class KafkaMonitor : BaseServiceMonitor
        {
            private const string TAG = "KafkaMonitor";
            /// <summary>
            /// Shared cancellation source for every consume loop. A non-null value means the
            /// consumers are started: StartAllConsumerAsync refuses to start again while it is set,
            /// and StopAllConsumerAsync sets it back to null. The obsolete StartConsuming
            /// overwrites it unconditionally.
            /// </summary>
            private CancellationTokenSource cts;

            //发送到客户端的主题
            public const string TOPIC_RECV_DOWNLOAD = "client-messages";

            /// <summary>
            /// Used only by OnClockIn, which produces to it and blocks until the broker answers.
            /// </summary>
            private const string TOPIC_CLOCK_IN = "client-loginin";


            //接收/客户端监控专用
            private const string TOPIC_SEND_MONITOR = "client-messages-error";
            //接收客户端专用
            public static readonly string TOPIC_RECV_MESSAGE_FROM = "client-messages-";

            /// <summary>
            /// Built once in the constructor, with the client id used as both group id and client
            /// id. Only the obsolete StartConsuming uses it; ConsumerTaskWork builds its own config
            /// for each flow.
            /// </summary>
            private ConsumerConfig _consumerConfig;

            /// <summary>
            /// Shared by every producer that SendMessageAsync and ProduceMessagesAsync build. Its
            /// client id is the constructor's client id with a "producer-" prefix.
            /// </summary>
            private ProducerConfig _producerConfig;

            /// <summary>
            /// Overwritten by the constructor argument before any config is built.
            /// </summary>
            private string _host = "203.0.113.10:9092";
            private string _clientId = "1221";
            private string _groupId = string.Empty;

            /// <summary>
            /// Read only by the obsolete StartConsuming, which throws if it is still null.
            /// </summary>
            [Obsolete("弃用")]
            public Func<string, bool> ConsumptionAction = null;

            /// <summary>
            /// Partition count that StableHash uses to pick the single partition the obsolete
            /// StartConsuming reads. For example, a hash value of 123456789 maps to partition 789.
            /// </summary>
            private readonly int TOTAL_PARTITIONS = 1000;

            /// <summary>
            /// Filled by StartAllConsumerAsync, then awaited and cleared by StopAllConsumerAsync.
            /// </summary>
            private List<Task> consumerTasks = new List<Task>();

            /// <summary>
            /// Keyed by topic, so each topic gets at most one consumer loop. StartAllConsumerAsync
            /// works on a copy of the entries, so changes made after it runs only take effect on
            /// the next start.
            /// </summary>
            private Dictionary<string, KafkaFlow> consumerTopics=new Dictionary<string, KafkaFlow>();

            /// <summary>
            /// Applied to both the consumer and the producer configs, so changing any of these four
            /// fields affects every connection.
            /// </summary>
            private SecurityProtocol securityProtocol = SecurityProtocol.SaslPlaintext;          // 使用SASL明文协议
            private SaslMechanism saslMechanism = SaslMechanism.Plain;
            private string saslUsername = "<kafka-username>"; // 替换为实际的用户名
            private string saslPassword = "<kafka-password>";         // 替换为实际的密码

            public KafkaMonitor(string host,string clientId)
            {
                this._host = host;
                this._clientId = clientId;
                // Group id equals client id, so on the obsolete single-consumer path each client
                // forms its own consumer group.
                this._consumerConfig = CreateConsumerConfig(clientId, clientId);   //消费者实例使用
                this._producerConfig = CreateProducerConfig("producer-" + clientId); //生产者实例使用

            }

            /// <summary>
            /// A null or empty client id is replaced by a random GUID in 32-digit "N" format, so
            /// each such consumer gets a distinct id. The group id is passed through unchanged.
            /// Offsets are auto-committed, and the consume loops also call Commit explicitly after
            /// each message.
            /// </summary>
            public ConsumerConfig CreateConsumerConfig(string groupId, string clientId)
            {
                if (string.IsNullOrEmpty(clientId))
                {
                    clientId = Guid.NewGuid().ToString("N");
                }
                var consumerConfig = new ConsumerConfig
                {
                    BootstrapServers = _host,            // Kafka Broker 地址
                    GroupId = groupId,                  // 消费组 ID
                    EnableAutoCommit = true,             // 自动提交 Offset
                    ClientId = clientId,

                    //启用 SASL 配置
                    SecurityProtocol = securityProtocol,
                    SaslMechanism = saslMechanism,
                    SaslUsername = saslUsername,
                    SaslPassword = saslPassword

                };
                return consumerConfig;
            }
            /// <summary>
            /// With Acks.All and idempotence on, a send succeeds only after all in-sync replicas
            /// have the message, and producer retries do not write duplicates. LingerMs 5 and 32 KB
            /// batches allow a few milliseconds of delay so messages can be batched.
            /// </summary>
            public ProducerConfig CreateProducerConfig(string clientId)
            {
                var producerConfig = new ProducerConfig
                {
                    BootstrapServers = _host,
                    ClientId = clientId,
                    //默认消息确认机制
                    Acks = Acks.All,                    // 确保消息被所有副本确认
                    EnableIdempotence = true,           // 启用幂等性
                    LingerMs = 5,                       // 批次发送间隔 5 毫秒
                    BatchSize = 32 * 1024,              // 设置批量大小为 32KB
                    CompressionType = CompressionType.Snappy, // 使用 Snappy 压缩

                    //启用 SASL 配置
                    SecurityProtocol = securityProtocol,
                    SaslMechanism = saslMechanism,
                    SaslUsername = saslUsername,
                    SaslPassword = saslPassword
                };
                return producerConfig;
            }




            /// <summary>
            /// Reads by manual partition assignment instead of group subscription. The client id is
            /// hashed to one partition of TOPIC_RECV_DOWNLOAD, and only messages keyed with this
            /// client id reach ConsumptionAction; messages with other keys are logged. The loop
            /// runs until StopConsuming cancels cts.
            /// </summary>
            [Obsolete("弃用")]
            public async Task StartConsuming()
            {

                this.cts = new CancellationTokenSource();

                if (ConsumptionAction == null)
                {
                    // Checked after cts is replaced but before the consumer is built, so this
                    // throw leaves no consumer to clean up.
                    throw new InvalidOperationException("ConsumptionAction is not null. ");
                }
                var consumer = CreateConsumer(_consumerConfig);
                //消费者实例使用
                // 等待 Kafka 完全初始化
                await Task.Delay(TimeSpan.FromSeconds(1));

                Console.WriteLine("Kafka Server started ======> " + this._host);
                Log.i(TAG, "Kafka server started. 🔗[" + _host + "]");


                try
                {

                    // Deterministic for a given client id, so the same client reads the same
                    // partition on every run.
                    int partition = StableHash(_clientId, TOTAL_PARTITIONS);//默认使用Hash算法得到分区ID。

                    Log.i(TAG, string.Format("Kafka current  partition [{0}]", partition));
                    //订阅+分配分区
                    consumer.Assign(new TopicPartition(TOPIC_RECV_DOWNLOAD, new Partition(partition)));

                    while (!cts.Token.IsCancellationRequested)
                    {
                        try
                        {
                            // Consume blocks until a message arrives or the token is cancelled.
                            // Cancellation throws OperationCanceledException, which the inner
                            // catch-all logs; the loop condition then ends the loop.
                            var consumerResult = consumer.Consume(cts.Token);
                            string receiveMessage = consumerResult.Message.Value;

                            if (consumerResult.Message.Key == _clientId)
                            {
                                if (!string.IsNullOrEmpty(receiveMessage))
                                {
                                    var processed = ConsumptionAction?.Invoke(receiveMessage);
                                }
                                else
                                {
                                    Log.e(TAG, "Receive message is null or empty.");
                                }
                            }
                            else
                            {
                                Log.e(TAG, "Invalid kafka information.");
                                Log.e(TAG, "==================================");
                                Log.e(TAG, receiveMessage);
                                Log.e(TAG, "==================================");
                            }


                            // Runs for both matching and filtered keys, so messages meant for
                            // other clients are also marked consumed.
                            consumer.Commit(consumerResult);
                        }
                        catch (ConsumeException e)
                        {
                            Log.e(TAG, "Error occured: " + e.Error.Reason);
                        }
                        catch (Exception e)
                        {
                            Log.e(TAG, "Unexpected error: " + e.Message);
                        }
                    }


                }
                catch (OperationCanceledException e)
                {
                    Log.e(TAG, "OperationCanceledException error: " + e.Message);
                }
                finally
                {
                    // Each shutdown step has its own try, so a failing Unassign or Close still
                    // lets Dispose run.
                    try { consumer.Unassign(); } catch (Exception) { }
                    try { consumer.Close(); } catch (Exception) { }
                    consumer.Dispose();
                }

                Console.WriteLine("Kafka Server already stoped.");
                Log.i(TAG, "Kafka server stoped. 🔗[" + _host + "]");
            }


            /// <summary>
            /// Only signals cancellation and does not wait for the loop to exit. Because cts is
            /// shared, this also stops loops started by StartAllConsumerAsync.
            /// </summary>
            [Obsolete("弃用")]
            public void StopConsuming()
            {
                cts?.Cancel();
            }


            /// <summary>
            /// Set as the error handler of every consumer that CreateConsumer builds. It only logs;
            /// fatal errors get a FATAL label but nothing else is done.
            /// </summary>
            private void OnHandleConsumerError(Error error)
            {
                var level = error.IsFatal ? "FATAL" : "ERROR";
                Log.e(TAG, $"[{level}] {error.Code}: {error.Reason}");
            }


            /// <summary>
            ///  使用稳定的 Hash 算法（SHA256）
            /// </summary>
            /// <param name="input"></param>
            /// <param name="totalPartitions"></param>
            /// <returns></returns>
            private int StableHash(string input, int totalPartitions)
            {
                // Rejects null or empty input and non-positive counts. It then reads the first
                // four bytes of the SHA-256 digest as an int in machine byte order and takes the
                // absolute value modulo the count, giving 0 to totalPartitions-1. For example, a
                // hash of -1234 becomes 1234, then 1234 % 1000 = 234.
                if (string.IsNullOrEmpty(input))
                    throw new ArgumentNullException(nameof(input));

                if (totalPartitions <= 0)
                    throw new ArgumentOutOfRangeException(nameof(totalPartitions));

                using (var sha256 = SHA256.Create())
                {
                    byte[] inputBytes = System.Text.Encoding.UTF8.GetBytes(input);
                    byte[] hashBytes = sha256.ComputeHash(inputBytes);

                    // 将前 4 字节转换为 int32，转换为分区 ID
                    int hash = BitConverter.ToInt32(hashBytes, 0);
                    return Math.Abs(hash) % totalPartitions;
                }
            }


            /// <summary>
            /// Sends one unkeyed message through a producer that exists only for this call.
            /// Failures are written to the console and not rethrown.
            /// </summary>
            [Obsolete("参考使用")]
            public async Task SendMessageAsync(string topic, string content)
            {
                using (var producer = new ProducerBuilder<Null, string>(_producerConfig).Build())
                {
                    try
                    {
                        var deliveryResult = await producer.ProduceAsync(topic, new Message<Null, string> { Value = content });
                        Console.WriteLine($"消息发送成功: {deliveryResult.TopicPartitionOffset}");
                    }
                    catch (ProduceException<Null, string> e)
                    {
                        Console.WriteLine("发送失败: " + e.Error.Reason);
                    }
                }
            }

            //生产者发送
            private async Task<bool> ProduceMessagesAsync(string topic, string uniqueId, string content)
            {
                // Builds and disposes a producer on every call, so no producer state is kept
                // between sends. Returns true only after the broker acknowledges delivery, and
                // false when an exception is caught and logged.
                using (var producer = new ProducerBuilder<string, string>(_producerConfig).Build())
                {

                    try
                    {
                        var deliveryResult = await producer.ProduceAsync(topic, new Message<string, string>
                        {
                            Key = uniqueId,
                            Value = content
                        });

                        Console.WriteLine($"消息成功写入: 分区 {deliveryResult.Partition}, 偏移量 {deliveryResult.Offset}");
                        Console.WriteLine($"消息发送成功: {deliveryResult.TopicPartitionOffset}");

                        Log.i(TAG, "Producer produce '" + content + "'");
                        return true;

                    }
                    catch (ProduceException<Null, string> e)
                    {
                        Log.e(TAG, e.Message ?? "");
                        return false;
                    }
                    catch (Exception ex)
                    {
                        Log.e(TAG, ex.Message ?? "");
                        return false;
                    }

                }
            }

            /// <summary>
            /// Keys the message with this monitor's client id and forwards it to the monitor topic
            /// through the two-argument overload.
            /// </summary>
            public override void SendPlainText(string msg)
            {
                //默认推送到监控中心
                SendPlainText(_clientId, msg);
            }

            /// <summary>
            /// Fixes the topic to TOPIC_SEND_MONITOR.
            /// </summary>
            public override void SendPlainText(string key, string msg)
            {
                SendPlainText(TOPIC_SEND_MONITOR, key, msg);
            }

            /// <summary>
            /// Fire-and-forget: the method returns before the message is produced, and the caller
            /// never sees the result. Only success is printed; failures are logged inside
            /// ProduceMessagesAsync.
            /// </summary>
            public override void SendPlainText(string topic, string key, string msg)
            {
                Task.Run(async () =>
                {
                    if (await ProduceMessagesAsync(topic, key, msg))
                    {
                        Console.WriteLine("消息发送到客户端监控器-> 成功: " + msg);
                    }
                });
            }

            /// <summary>
            /// Does nothing. Consumers are stopped through DisposeCurrent or StopAllConsumerAsync
            /// instead.
            /// </summary>
            public override void Dispose()
            {
            }

            /// <summary>
            /// Replaces the stored config only; the Kafka configs built in the constructor are not
            /// rebuilt.
            /// </summary>
            public override void RefreshConfiguration(GlobalConfiguration config)
            {
                this._config = config;
            }

            /// <summary>
            /// Cancels the shared token without waiting, clearing consumerTasks or resetting cts.
            /// StopAllConsumerAsync must therefore run before StartAllConsumerAsync can start
            /// consumers again.
            /// </summary>
            public override void DisposeCurrent()
            {
                StopConsuming();
            }



            /// <summary>
            /// Builds a code 1001 envelope with the app name and version, the status tips and
            /// description, store info and a local timestamp with no time zone. Unlike
            /// ReportInformation and OnClockIn, it does not check the store info for null.
            /// </summary>
            public override void ReportStatus(ServiceStatus status)
            {
                var body = new JObject();
                body.Add("app_name", Application.ProductName);
                body.Add("app_ver", Application.ProductVersion);
                body.Add("tips", EnumExtractor.GetEnumTips(status));
                body.Add("status", EnumExtractor.GetEnumDesc(status));
                body.Add("store", base.GetStoreInfo());
                body.Add("create_at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

                var pckg = new SignalRProtocol<JObject>()
                {
                    Code = 1001,
                    Msg = "Status from Push Service Client.",
                    Data = body
                };
                var json = JSON.ToJSONString(pckg);
                // Goes through the one-argument SendPlainText, so the message is keyed by client
                // id, sent to the monitor topic and not awaited.
                SendPlainText(json);
            }

            /// <summary>
            /// Returns silently when no store info is available, so nothing is reported before the
            /// store is known.
            /// </summary>
            public override void ReportInformation(string msg)
            {
                var store = base.GetStoreInfo();

                if (store == null)
                {
                    return;
                }

                var body = new JObject();
                body.Add("create_at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                body.Add("message", msg);
                body.Add("store", store);
                body.Add("app_name", Application.ProductName);
                body.Add("app_ver", Application.ProductVersion);

                // Code 1000 marks a free-text report, as opposed to 1001 for status and 1002 for
                // clock-in.
                var pckg = new SignalRProtocol<JObject>()
                {
                    Code = 1000,
                    Msg = "Report message.",
                    Data = body
                };

                var json = JSON.ToJSONString(pckg);
                SendPlainText(json);
            }

            /// <summary>
            /// Unlike the other reports, this one produces to TOPIC_CLOCK_IN and blocks the calling
            /// thread until the send finishes. The true/false result is discarded.
            /// </summary>
            public override void OnClockIn()
            {
                var store = base.GetStoreInfo();

                if (store == null)
                {
                    return;
                }

                var body = new JObject();
                body.Add("create_at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                body.Add("message", "Clock in");
                body.Add("store", store);
                body.Add("app_name", Application.ProductName);
                body.Add("app_ver", Application.ProductVersion);

                var pckg = new SignalRProtocol<JObject>()
                {
                    Code = 1002,
                    Msg = "The act of clocking in",
                    Data = body
                };

                var json = JSON.ToJSONString(pckg);
                ProduceMessagesAsync(TOPIC_CLOCK_IN, _clientId, json).GetAwaiter().GetResult();
            }

            /// <summary>
            /// Body of one consumer loop. It builds its own consumer from the flow's group and
            /// client id and subscribes through the group protocol. Messages keyed "broadcast" are
            /// handled by every client, and other keys are handled only when they equal the flow's
            /// client id. For handled messages the order is consumption handler, then commit, then
            /// reply handler, so a reply goes out only after the offset is committed.
            /// </summary>
            private async Task ConsumerTaskWork(KafkaFlow mainFlow, CancellationToken token, string topic)
            {
                string groupId = mainFlow.groupId;
                string clientId = mainFlow.clientId;

                var consumerConfig = CreateConsumerConfig(groupId, mainFlow.clientId);
                var consumer = CreateConsumer(consumerConfig);
                //消费者实例使用
                // 等待 Kafka 完全初始化
                await Task.Delay(TimeSpan.FromSeconds(1));
                Log.i(TAG, "Consumer subscribe start. 🔗[Topic: " + topic + "][Consumer Group: " + groupId + "]");

                consumer.Subscribe(topic);
                try
                {
                    // The loop and Consume use the shared cts rather than the token parameter;
                    // StartAllConsumerAsync passes a token from that same source.
                    while (!cts.Token.IsCancellationRequested)
                    {
                        try
                        {
                            var consumerResult = consumer.Consume(cts.Token);
                            string messageKey = consumerResult.Message.Key;
                            string receiveMessage = consumerResult.Message.Value;
                            // The comparison is case-insensitive, so "Broadcast" and "BROADCAST"
                            // also count as broadcast.
                            if (consumerResult.Message.Key.ToLower() == "broadcast")
                            {
                                mainFlow.ConsumptionActionHandler?.Invoke(receiveMessage);
                                consumer.Commit(consumerResult);
                                mainFlow.ReplyHandler?.Invoke(this, messageKey, receiveMessage);
                            }
                            else
                            {
                                // Messages for other clients are only logged, then still committed
                                // below so they are not read again.
                                if (consumerResult.Message.Key != clientId)
                                {
                                    Log.i(TAG, "Received a message from client id [" + consumerResult.Message.Key + "]. Has been filtered and will not be executed.");
                                }

                                if (consumerResult.Message.Key == clientId)
                                {
                                    mainFlow.ConsumptionActionHandler?.Invoke(receiveMessage);
                                }

                                consumer.Commit(consumerResult);
                                if (consumerResult.Message.Key == clientId)
                                {
                                    mainFlow.ReplyHandler?.Invoke(this, messageKey, receiveMessage);
                                }
                            }
                        }
                        catch (ConsumeException e)
                        {
                            Log.e(TAG, "Error occured: " + e.Error.Reason);
                            // A missing topic makes Consume fail repeatedly, so the loop waits 5
                            // seconds before retrying to avoid flooding the log until the topic
                            // exists. Other consume errors retry at once.
                            if (e.Error.Code == Confluent.Kafka.ErrorCode.UnknownTopicOrPart)
                            {
                                // 等待主题可用，避免频繁抛出异常
                                await Task.Delay(TimeSpan.FromSeconds(5));
                                continue; // 继续循环
                            }
                        }
                        catch (Exception e)
                        {
                            Log.e(TAG, "Unexpected error: " + e.Message);
                        }
                    }
                }
                catch (OperationCanceledException e)
                {
                    // As in StartConsuming, cancellation during Consume is usually caught by the
                    // inner catch-all, and the loop ends through its condition.
                    Log.e(TAG, "OperationCanceledException error: " + e.Message);
                }
                finally
                {
                    try
                    {
                        // The consumer is disposed without a separate Close, and a dispose failure
                        // is logged rather than thrown.
                        consumer?.Dispose();
                    }
                    catch (Exception e)
                    {
                        Log.e(TAG, "Dispose error: " + e.Message);
                    }
                }

                Log.i(TAG, "Consumer subscribe end.");
            }

            /// <summary>
            /// Returns at once if consumers are already started. It launches one thread-pool task
            /// per registered topic, and the final one-second delay only pauses; it does not wait
            /// for any consumer to subscribe.
            /// </summary>
            public async Task StartAllConsumerAsync()
            {
                if (cts != null)
                    return;
                cts = new CancellationTokenSource();
                // Snapshot of the map, so AddConsumer or RemoveConsumer calls made while tasks
                // start do not change this run.
                var topicAllKv = new List<KeyValuePair<string, KafkaFlow>>(this.consumerTopics);
                for (int i = 0; i < topicAllKv.Count; i++)
                {
                    // Copied into loop-scoped locals before the lambda captures them, so each task
                    // gets its own flow and topic.
                    var it = topicAllKv[i].Value;
                    var topic = topicAllKv[i].Key;
                    // 启动消费任务并添加到任务列表
                    var task = Task.Run(() => ConsumerTaskWork(it, cts.Token, topic));
                    consumerTasks.Add(task);
                }
                await Task.Delay(1000);
            }

            /// <summary>
            /// No-op when not started. It cancels the token, waits for every loop to finish, then
            /// clears the task list and resets cts so StartAllConsumerAsync can run again.
            /// </summary>
            public async Task StopAllConsumerAsync()
            {
                if (cts == null)
                    return;
                // 请求所有任务取消
                cts.Cancel();

                try
                {
                    await Task.WhenAll(consumerTasks);
                }
                catch (OperationCanceledException)
                {

                }

                consumerTasks.Clear();
                cts.Dispose();
                cts = null;
            }



            /// <summary>
            /// A topic that is already registered is ignored, so the first registration wins. The
            /// reply handler is optional and receives this monitor, the message key and the message
            /// body.
            /// </summary>
            public void AddConsumer(string topic, string groupId, string clientId, Func<string, bool> fnConsumptionAction, Func<ServiceMonitor, string, string, bool> fnReply = null)
            {
                if (!consumerTopics.ContainsKey(topic))
                {
                    consumerTopics.Add(topic, new KafkaFlow()
                    {
                        groupId = groupId,
                        clientId = clientId,
                        ConsumptionActionHandler = fnConsumptionAction,
                        ReplyHandler = fnReply
                    });
                }
            }

            /// <summary>
            /// A missing topic is a no-op. A loop already running for the topic keeps running until
            /// the next stop.
            /// </summary>
            public void RemoveConsumer(string topic)
            {
                if (consumerTopics.ContainsKey(topic))
                {
                    consumerTopics.Remove(topic);
                }
            }


            /// <summary>
            /// Keys and values are both strings, which the key-based client filtering in the
            /// consume loops depends on.
            /// </summary>
            private IConsumer<string, string> CreateConsumer(ConsumerConfig consumerConfig)
            {

                var consumer = new ConsumerBuilder<string, string>(consumerConfig)
                    .SetErrorHandler((_, error) => OnHandleConsumerError(error)) // 设置错误处理。
                 .Build();
                return consumer;
            }

            /// <summary>
            /// Returns the config last set through RefreshConfiguration, typed as MGConfig.
            /// </summary>
            public override MGConfig LoadConfig()
            {
                return _config;
            }
        }

    }
    #endregion

}

namespace EvmeTor.DataService.vposDataDownloadService.IM
{

    /// <summary>
    /// Action codes in the 3000 range, separate from the 1000–1002 envelope codes that KafkaMonitor
    /// sends.
    /// </summary>
    public enum MonitorAction
    {
        CLICK_PING = 3000,
        CLICK_UPLOAD_CONFIRMATION = 3001
    }
    /// <summary>
    /// Zero means success, and 9999 marks a failed service report.
    /// </summary>
    public enum MonitorResultCode
    {
        SUCCESS = 0,
        SERVICE_REPORT_ERR = 9999
    }


}

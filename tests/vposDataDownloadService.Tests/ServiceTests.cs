/*
 * Drives the download service end to end against a Kafka broker, a cloud HTTP endpoint and a local
 * mosquitto MQTT broker, all reached through ServiceFixture. Each test either produces a message
 * on a topic the service consumes or calls a monitor or reply helper directly. It then waits on
 * the fixture for the result: a Kafka reply, queued store data, a log line or an MQTT publish. All
 * tests share one injected fixture through the "service" collection, so replies are matched by
 * trace id, code or message text rather than by arrival order.
 */
using EvmeTor.DataService.vposData.Component.KafkaConsumer;
using EvmeTor.DataService.vposDataDownloadService.IM;
using EvmeTor.DataService.vposDataDownloadService.Worker;
using EvmeTor.DataService.vposDataUploadService.Enums;
using Newtonsoft.Json.Linq;
using Quartz;
using Quartz.Impl;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace EvmeTor.DataService.vposDataDownloadService.Tests
{
    /// <summary>
    /// The jobs end to end: through the stand-in Kafka broker, the stand-in cloud API and mosquitto.
    /// </summary>
    [Collection("service")]
    public class ServiceTests
    {
        /// <summary>
        /// Ping replies, upload-confirmation replies and monitor replies are all read from this one
        /// topic.
        /// </summary>
        private const string Pong = TopicProducerMap.TOPIC_APP_DATASERVICE_VPOSDATA_PING_REPLY;
        /// <summary>
        /// Upload responses are published to this MQTT topic, and messages arriving on it are
        /// logged by the service.
        /// </summary>
        private const string Broadcast = "web/backoffice/webbkoff/group/broadcast";
        private readonly ServiceFixture fixture;
        /// <summary>
        /// The store id as text serves as the Kafka key of every produced message and is compared
        /// with reply keys.
        /// </summary>
        private readonly string storeKey = ServiceFixture.StoreId.ToString();

        public ServiceTests(ServiceFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// The fixture configuration is applied before the monitor is returned, so callers get a
        /// monitor bound to this store and the test settings.
        /// </summary>
        private KafkaMonitor Monitor()
        {
            var monitor = new KafkaMonitor(fixture.Config.kafkaServerIp, storeKey);
            monitor.RefreshConfiguration(fixture.Config);
            return monitor;
        }

        [Fact]
        public void StartsItsConsumersAndStopsThemWhenCancelled()
        {
            // Runs a separate service instance under id 7001 and waits until it is consuming. The
            // cancel call, given 10000 as its limit, must return true, and the stub must then
            // report "closed 7001".
            var task = Program.Start(fixture.NewConfig(7001, true));
            fixture.WaitUntilConsuming(7001);

            Assert.True(task.Cancel(10000));

            ServiceFixture.WaitFor(() => fixture.StubSaid("closed 7001"));
        }

        [Fact]
        public void StoreMessagesForThisStoreOrBroadcastAreQueued()
        {
            // Key "5999" belongs to another store, so 1001 must not be queued. The "not json"
            // value must not stop the later messages. The "Broadcast" key is queued like the
            // store's own key.
            fixture.Produce(KafkaMonitor.TOPIC_RECV_DOWNLOAD, "5999", $"[{ServiceFixture.StoreMessage(1001)}]");
            fixture.Produce(KafkaMonitor.TOPIC_RECV_DOWNLOAD, storeKey, "not json");
            fixture.Produce(KafkaMonitor.TOPIC_RECV_DOWNLOAD, "Broadcast", $"[{ServiceFixture.StoreMessage(1002)}]");
            fixture.Produce(KafkaMonitor.TOPIC_RECV_DOWNLOAD, storeKey, $"[{ServiceFixture.StoreMessage(1003)}]");

            // 1003 is produced last, so waiting for it also gives the earlier messages time to be
            // handled before they are checked.
            ServiceFixture.WaitFor(() => ServiceFixture.QueuedAids(ServiceFixture.StoreId).Contains(1003));
            Assert.Contains(1002L, ServiceFixture.QueuedAids(ServiceFixture.StoreId));
            Assert.DoesNotContain(1001L, ServiceFixture.QueuedAids(ServiceFixture.StoreId));
        }

        [Fact]
        public void UploadResponsesAreBroadcastToTheBackOffice()
        {
            // With -C 1 and -W 30, mosquitto_sub exits after one message or 30 seconds. The sleep
            // lets it subscribe first, because MQTT does not deliver earlier non-retained
            // publishes.
            using (var sub = ServiceFixture.Run("mosquitto_sub", $"-h 127.0.0.1 -p 1883 -t {Broadcast} -C 1 -W 30", true))
            {
                Thread.Sleep(1000);
                // With the flag set, the message is expected on the broadcast topic and, as
                // asserted after the using block, not in the store queue.
                fixture.Produce(KafkaMonitor.TOPIC_RECV_DOWNLOAD, storeKey, $"[{ServiceFixture.StoreMessage(2001, true)}]");

                Assert.StartsWith("[{\"mc_aid\":2001,", sub.StandardOutput.ReadLine());
            }
            Assert.DoesNotContain(2001L, ServiceFixture.QueuedAids(ServiceFixture.StoreId));
        }

        [Fact]
        public void BackOfficeMessagesAreLoggedWithTheirSize()
        {
            // The 2048 characters make a 2048-byte payload, which the log reports as 2048 / 1024 =
            // 2 KB.
            ServiceFixture.Run("mosquitto_pub", $"-h 127.0.0.1 -p 1883 -t {Broadcast} -m {new string('x', 2048)}").WaitForExit();

            ServiceFixture.WaitFor(() => fixture.Log.Contains($"(MQTT)Received message from topic '{Broadcast}'. ↓2 KB"));
        }

        [Fact]
        public void PingIsAnsweredWithPong()
        {
            // The request's traceId comes back as data.trace_id, which picks this reply out of the
            // shared topic.
            fixture.Produce(TopicConsumerMap.TOPIC_APP_DATASERVICE_VPOSDATA_PING, storeKey, "{\"traceId\":\"ping-1\"}");

            var pong = fixture.Consume(Pong, json => (string)json["data"]["trace_id"] == "ping-1");
            var reply = JObject.Parse(pong.Value);
            Assert.Equal(storeKey, pong.Key);
            Assert.Equal(3000, (int)reply["code"]);
            Assert.Equal(ServiceFixture.StoreId, (long)reply["data"]["mkt_id"]);
            Assert.Equal(0, (int)reply["data"]["status_code"]);
        }

        [Fact]
        public void UploadConfirmationPostsToTheCloudAndRepliesItsAnswer()
        {
            // The cloud endpoint echoes the path and the received body. The expected result shows
            // the service added mkt_id to request_body before posting.
            fixture.Produce(TopicConsumerMap.TOPIC_APP_DATASERVICE_VPOSDATA_UPLOAD_CONFIRMATION, storeKey,
                "{\"traceId\":\"up-1\",\"cloud_url\":\"http://127.0.0.1:" + fixture.CloudPort + "\",\"endpoint\":\"/api/confirm\",\"request_body\":{\"batch\":5}}");

            var reply = JObject.Parse(fixture.Consume(Pong, json => (string)json["data"]["trace_id"] == "up-1").Value);
            Assert.Equal(3001, (int)reply["code"]);
            Assert.Equal(0, (int)reply["data"]["status_code"]);
            var expected = JObject.Parse("{\"path\":\"/api/confirm\",\"received\":{\"batch\":5,\"mkt_id\":" + ServiceFixture.StoreId + "}}");
            Assert.True(JToken.DeepEquals(expected, reply["data"]["result"]));
        }

        /// <summary>
        /// Each row pairs a request with the prefix of the reply message. CLOUD becomes the
        /// fixture's port, and port 1 is expected to fail the connection. These requests carry no
        /// trace id, so replies are matched by message, and every error reply has status_code 9999.
        /// </summary>
        [Theory]
        [InlineData("not json", "Invalid json format.")]
        [InlineData("{\"endpoint\":\"/api/confirm\",\"request_body\":{}}", "Invalid parameters from client monitor message.")]
        [InlineData("{\"cloud_url\":\"http://127.0.0.1:CLOUD\",\"endpoint\":\"/api/confirm\"}", "Invalid 'request_body'")]
        [InlineData("{\"cloud_url\":\"http://127.0.0.1:1\",\"endpoint\":\"/api/confirm\",\"request_body\":{}}", "Web API Exception")]
        public void UploadConfirmationErrorsAreReplied(string request, string message)
        {
            fixture.Produce(TopicConsumerMap.TOPIC_APP_DATASERVICE_VPOSDATA_UPLOAD_CONFIRMATION, storeKey, request.Replace("CLOUD", fixture.CloudPort.ToString()));

            var reply = fixture.Consume(Pong, json => ((string)json["msg"]).StartsWith(message));
            Assert.Equal(3001, (int)JObject.Parse(reply.Value)["code"]);
            Assert.Equal(9999, (int)JObject.Parse(reply.Value)["data"]["status_code"]);
        }

        [Fact]
        public void ReportsGoToTheClientMonitor()
        {
            // Status and information reports both go to client-messages-error, told apart by code
            // 1001 and 1000.
            var monitor = Monitor();
            monitor.ReportStatus(ServiceStatus.Running);
            monitor.ReportInformation("report-1");

            var status = fixture.Consume("client-messages-error", json => (int)json["code"] == 1001);
            Assert.Equal(storeKey, status.Key);
            Assert.Equal("running", (string)JObject.Parse(status.Value)["data"]["status"]);
            var information = fixture.Consume("client-messages-error", json => (string)json["data"]["message"] == "report-1");
            Assert.Equal(storeKey, information.Key);
            Assert.Equal(1000, (int)JObject.Parse(information.Value)["code"]);
        }

        [Fact]
        public async Task ClockInJobClocksIn()
        {
            // ClockInJob takes its monitor from the job data under "imClient" and runs once from
            // the StartNow trigger. The scheduler is shut down as soon as the clock-in message
            // arrives.
            var scheduler = await new StdSchedulerFactory().GetScheduler();
            await scheduler.Start();
            var job = JobBuilder.Create<ClockInJob>().UsingJobData(new JobDataMap { { "imClient", Monitor() } }).Build();
            await scheduler.ScheduleJob(job, TriggerBuilder.Create().StartNow().Build());

            var clockIn = fixture.Consume("client-loginin", json => (int)json["code"] == 1002);
            await scheduler.Shutdown();
            Assert.Equal(storeKey, clockIn.Key);
            Assert.Equal(ServiceFixture.StoreId, (long)JObject.Parse(clockIn.Value)["data"]["store"]["store_id"]);
        }

        [Fact]
        public void MonitorRepliesGoToThePongTopic()
        {
            var monitor = Monitor();
            // The plain reply carries status_code 0, while the error reply passes its given code
            // through, so 42 comes back.
            TopicProducerMap.OnReplyClientMonitor(monitor, 3000, "reply", "reply-9", ServiceFixture.StoreId);
            TopicProducerMap.OnReplyErr2Client(monitor, 3001, "failed", "err-9", ServiceFixture.StoreId, 42);

            var reply = JObject.Parse(fixture.Consume(Pong, json => (string)json["data"]["trace_id"] == "reply-9").Value);
            Assert.Equal(0, (int)reply["data"]["status_code"]);
            var error = JObject.Parse(fixture.Consume(Pong, json => (string)json["data"]["trace_id"] == "err-9").Value);
            Assert.Equal(42, (int)error["data"]["status_code"]);
        }
    }
}

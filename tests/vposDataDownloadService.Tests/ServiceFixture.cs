/*
 * Starts two Python stub servers and then the service through Program.Start, capturing all console
 * output so tests can search the log. The constructor waits at each step: each stub until it
 * reports listening, the service until its Kafka consumers hold offsets and MQTT reports
 * connected. Tests in the "service" collection share one instance, and test parallelization is
 * turned off for the assembly. Dispose cancels the service and kills the stubs.
 */
using Confluent.Kafka;
using EvmeTor.DataService.vposDataDownloadService;
using EvmeTor.DataService.vposDataDownloadService.Worker;
using EvmeTor.DataService.vposDataUploadService.Configuration;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvmeTor.DataService.vposDataDownloadService.Tests
{
    /// <summary>
    /// Starts the stand-in Kafka broker and cloud API, then the service as Main does.
    /// MQTT goes to the mosquitto on 127.0.0.1:1883 that .ci/run starts.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        /// <summary>
        /// Also used as mc_mkt_id in every StoreMessage.
        /// </summary>
        public const long StoreId = 5001;
        public readonly int CloudPort = FreePort();
        public readonly GlobalConfiguration Config;
        private readonly StringWriter log = new StringWriter();
        /// <summary>
        /// Console.SetOut points at this synchronized wrapper, so the Log helper's lines from every
        /// thread land in log.
        /// </summary>
        private readonly TextWriter output;
        private readonly List<string> stubLines = new List<string>();
        private readonly List<Process> stubs = new List<Process>();
        private readonly ConsumeKafkaMessageTask task;

        public ServiceFixture()
        {
            // Console output is captured first so that the service's startup lines are already in
            // Log.
            output = TextWriter.Synchronized(log);
            Console.SetOut(output);
            var kafkaPort = FreePort();
            StartStub("KafkaBroker/kafka_broker.py", kafkaPort);
            StartStub("CloudApi/cloud_api.py", CloudPort);
            // Config is still null here, so NewConfig copies no Kafka address and the next line
            // sets it; later NewConfig calls copy this address.
            Config = NewConfig(StoreId, true);
            Config.kafkaServerIp = "127.0.0.1:" + kafkaPort;
            task = Program.Start(Config);
            WaitUntilConsuming(StoreId);
            // Matches the line MqttService logs from OnConnect after a successful connection.
            WaitFor(() => Log.Contains("MQTT connected"));
        }

        public string Log
        {
            // Locks on the same synchronized writer that console writes go through, so the read
            // does not overlap a write.
            get { lock (output) { return log.ToString(); } }
        }

        public GlobalConfiguration NewConfig(long storeId, bool enableMqtt)
        {
            return new GlobalConfiguration
            {
                store_id = storeId,
                store_name = "Store " + storeId,
                kafkaServerIp = Config?.kafkaServerIp,
                mqttHost = "127.0.0.1",
                mqttPort = "1883",
                enableMqtt = enableMqtt,
                interval = 200
            };
        }

        /// <summary>Waits until the service's consumers of this store hold their start offsets.</summary>
        public void WaitUntilConsuming(long storeId)
        {
            // The Kafka stub prints a line such as "listoffsets 5001 client-messages" for each
            // topic; all three must appear.
            WaitFor(() => StubSaid("listoffsets " + storeId + " client-messages")
                && StubSaid("listoffsets " + storeId + " app-dataservice-vposdata-ping")
                && StubSaid("listoffsets " + storeId + " app-dataservice-vposdata-upload-confirmation"));
        }

        public bool StubSaid(string line)
        {
            // Matches whole lines only, not substrings.
            lock (stubLines) { return stubLines.Contains(line); }
        }

        public static void WaitFor(Func<bool> condition)
        {
            // Polls every 100 ms for up to 30 s and then fails the calling test with "timed out";
            // a condition already true returns at once.
            var until = DateTime.Now.AddSeconds(30);
            while (!condition())
            {
                Assert.True(DateTime.Now < until, "timed out");
                Thread.Sleep(100);
            }
        }

        public ClientConfig Kafka()
        {
            // Connects to the same broker address as the service, with SASL PLAIN over plaintext.
            return new ClientConfig
            {
                BootstrapServers = Config.kafkaServerIp,
                SecurityProtocol = SecurityProtocol.SaslPlaintext,
                SaslMechanism = SaslMechanism.Plain,
                SaslUsername = "test",
                SaslPassword = "test"
            };
        }

        public void Produce(string topic, string key, string value)
        {
            using (var producer = new ProducerBuilder<string, string>(Kafka()).Build())
            {
                // Blocks until delivery is reported; a new producer is built and disposed for each
                // message.
                producer.ProduceAsync(topic, new Message<string, string> { Key = key, Value = value }).Wait();
            }
        }

        /// <summary>The first message of the topic whose JSON value matches.</summary>
        public Message<string, string> Consume(string topic, Func<JObject, bool> match)
        {
            // A fresh group with no auto commit, so every call reads the topic from the start,
            // unaffected by earlier calls.
            var config = new ConsumerConfig(Kafka()) { GroupId = "tests-" + Guid.NewGuid(), EnableAutoCommit = false };
            using (var consumer = new ConsumerBuilder<string, string>(config).Build())
            {
                // Only partition 0 is read.
                consumer.Assign(new TopicPartitionOffset(topic, 0, Offset.Beginning));
                var until = DateTime.Now.AddSeconds(30);
                while (DateTime.Now < until)
                {
                    // Returns null when nothing arrives within 500 ms; non-matching messages are
                    // skipped, and a value that is not a JSON object makes JObject.Parse throw.
                    var result = consumer.Consume(TimeSpan.FromMilliseconds(500));
                    if (result?.Message != null && match(JObject.Parse(result.Message.Value)))
                        return result.Message;
                }
            }
            throw new TimeoutException("nothing matched on " + topic);
        }

        /// <summary>The mc_aid of each record in the store's pending-download queue file.</summary>
        public static List<long> QueuedAids(long storeId)
        {
            var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, $"pending-download-{storeId}.queue");
            // A missing file counts as an empty queue, so "before" counts start at 0.
            if (!File.Exists(file))
                return new List<long>();
            return File.ReadAllLines(file)
                .Select(line => JObject.Parse((string)JObject.Parse(line)["Data"])["mc_aid"].Value<long>())
                .ToList();
        }

        public static string StoreMessage(long aid, bool isUploadResp = false)
        {
            // mc_data is itself JSON text, and mc_mkt_id is always the fixture's store even when a
            // test uses another.
            return new JObject
            {
                { "mc_aid", aid },
                { "mc_data", "{\"sku\":\"A1\"}" },
                { "mc_status", "1" },
                { "mc_mkt_id", StoreId },
                { "is_upload_resp", isUploadResp }
            }.ToString();
        }

        public static Process Run(string file, string arguments, bool readOutput = false)
        {
            // Starts the program directly without a shell and redirects its standard output only
            // when asked.
            return Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = readOutput });
        }

        private void StartStub(string script, int port)
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the build output directory until it finds a "stubs" folder; since
            // BaseDirectory ends with a separator, the first step only drops that separator.
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
                dir = Path.GetDirectoryName(dir);
            // Python's -u turns off output buffering, so each stub line reaches StubSaid as soon
            // as it is printed.
            var stub = Run("python3", $"-u {Path.Combine(dir, "stubs", script)} {port}", true);
            stub.OutputDataReceived += (sender, e) => { lock (stubLines) { stubLines.Add(e.Data); } };
            stub.BeginOutputReadLine();
            stubs.Add(stub);
            // Each stub prints this line once it is bound to its port.
            WaitFor(() => StubSaid("listening 127.0.0.1 " + port));
        }

        private static int FreePort()
        {
            // Binding port 0 makes the system choose a free port, which is read and released for a
            // stub to take.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // Waits up to 10 s for the service task to finish before the stubs it talks to are
            // killed.
            task.Cancel(10000);
            stubs.ForEach(stub => stub.Kill());
        }
    }

    /// <summary>
    /// Ties the fixture to [Collection("service")], so it is built once and shared by every test in
    /// that collection.
    /// </summary>
    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}

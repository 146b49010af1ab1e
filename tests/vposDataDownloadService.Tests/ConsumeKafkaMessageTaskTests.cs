/*
 * Tests FnProcessConsumeMessage directly, on its own task configured for a second store, while the
 * shared fixture keeps the full service running.
 */
using EvmeTor.DataService.vposDataDownloadService.Worker;
using System;
using Xunit;

namespace EvmeTor.DataService.vposDataDownloadService.Tests
{
    /// <summary>
    /// FnProcessConsumeMessage after ReloadConfiguration and OnPreExecute, as the start calls them.
    /// </summary>
    [Collection("service")]
    public class ConsumeKafkaMessageTaskTests : IDisposable
    {
        /// <summary>
        /// Differs from the fixture's 5001, so these tests write their own queue file, separate
        /// from the running service's.
        /// </summary>
        private const long StoreId = 6001;
        private readonly ServiceFixture fixture;
        private readonly ConsumeKafkaMessageTask task = new ConsumeKafkaMessageTask();

        public ConsumeKafkaMessageTaskTests(ServiceFixture fixture)
        {
            this.fixture = fixture;
            // MQTT is turned off for this task; NewConfig copies the Kafka address of the
            // fixture's running broker.
            task.ReloadConfiguration(fixture.NewConfig(StoreId, false));
            task.OnPreExecute();
        }

        public void Dispose()
        {
            // Runs after each test, because xUnit builds and disposes a new class instance per
            // test.
            task.OnPostExecute();
        }

        [Fact]
        public void StoreMessagesGoToThePendingDownloadQueue()
        {
            // The queue file survives between tests and runs, so only lines appended by this test
            // are compared.
            var before = ServiceFixture.QueuedAids(StoreId).Count;

            Assert.True(task.FnProcessConsumeMessage($"[{ServiceFixture.StoreMessage(101)},{ServiceFixture.StoreMessage(102)}]"));

            var queued = ServiceFixture.QueuedAids(StoreId);
            // Takes the appended tail: with 4 lines before and 6 after, items 4 and 5 must be 101
            // and 102.
            Assert.Equal(new long[] { 101, 102 }, queued.GetRange(before, queued.Count - before));
        }

        [Fact]
        public void UploadResponsesGoToCloudErrorMsgServiceNotToTheQueue()
        {
            var before = ServiceFixture.QueuedAids(StoreId).Count;

            // Message 201 is an upload response, so only 202 may reach the queue, and 201 must
            // appear in the log through CloudErrorMsgServiceImpl.
            task.FnProcessConsumeMessage($"[{ServiceFixture.StoreMessage(201, true)},{ServiceFixture.StoreMessage(202)}]");

            var queued = ServiceFixture.QueuedAids(StoreId);
            Assert.Equal(new long[] { 202 }, queued.GetRange(before, queued.Count - before));
            Assert.Contains("Upload responses: [{\"mc_aid\":201,", fixture.Log);
        }

        [Fact]
        public void TextThatIsNotAJsonArrayIsSkipped()
        {
            var before = ServiceFixture.QueuedAids(StoreId).Count;

            // A single object rather than an array still returns true but queues nothing.
            Assert.True(task.FnProcessConsumeMessage(ServiceFixture.StoreMessage(301)));

            Assert.Equal(before, ServiceFixture.QueuedAids(StoreId).Count);
        }
    }
}

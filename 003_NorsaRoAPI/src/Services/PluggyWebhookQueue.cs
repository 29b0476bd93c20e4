/*
 * Buffers webhook jobs in memory so that any number of callers can hand them to Enqueue while a
 * single consumer drains them in arrival order through ReadAllAsync. It holds at most 500 jobs and
 * drops the oldest when full, so writers never block.
 */
using System.Threading.Channels;

namespace NorsaRo.API.Services
{
    /// <summary>
    /// Manages a bounded channel of incoming Pluggy webhook jobs.
    /// </summary>
    public class PluggyWebhookQueue
    {
        private readonly Channel<PluggyWebhookJob> _channel;

        public PluggyWebhookQueue()
        {
            var options = new BoundedChannelOptions(500)
            {
                FullMode = BoundedChannelFullMode.DropOldest,
                SingleReader = true,
                SingleWriter = false,
            };
            _channel = Channel.CreateBounded<PluggyWebhookJob>(options);
        }

        public bool Enqueue(PluggyWebhookJob job) => _channel.Writer.TryWrite(job);

        /// <summary>
        /// Waits while the queue is empty and ends only when cancelled, because nothing here
        /// completes the writer.
        /// </summary>
        public IAsyncEnumerable<PluggyWebhookJob> ReadAllAsync(CancellationToken cancellationToken) =>
            _channel.Reader.ReadAllAsync(cancellationToken);
    }

    public class PluggyWebhookJob
    {
        public string EventId { get; set; }
        public string Event { get; set; } = "";
        public string ItemId { get; set; }
        public string AccountId { get; set; }
        public string Error { get; set; }
        public string TriggeredBy { get; set; }
        public string ClientUserId { get; set; }
        public int? TransactionsCount { get; set; }
        public string TransactionsMinDate { get; set; }
        public string CreatedTransactionsLink { get; set; }
        public List<string> TransactionIds { get; set; }
        public int? ConnectorId { get; set; }
        public string ConnectorStatus { get; set; }
        /// <summary>
        /// Set when the job object is built, not when it is dequeued.
        /// </summary>
        public DateTime ReceivedAt { get; set; } = DateTime.UtcNow;
    }
}

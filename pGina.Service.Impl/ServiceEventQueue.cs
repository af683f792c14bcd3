using System;
using System.Collections.Generic;

namespace pGina.Service.Impl
{
    /// <summary>
    /// Thread-safe in-memory queue singleton for service audit payloads.
    /// </summary>
    public sealed class ServiceEventQueue
    {
        /// <summary>
        /// Lazy&lt;T&gt; defaults to thread-safe initialisation, so only one instance is ever
        /// created.
        /// </summary>
        private static readonly Lazy<ServiceEventQueue> s_instance =
            new Lazy<ServiceEventQueue>(() => new ServiceEventQueue());

        public static ServiceEventQueue Instance => s_instance.Value;

        private readonly Queue<QueuedEvent> m_queue = new Queue<QueuedEvent>();
        private readonly object m_queueLock = new object();

        private ServiceEventQueue() { }

        /// <summary>
        /// Object used for locking queue state snapshots in higher-level operations.
        /// </summary>
        public object SyncRoot => m_queueLock;

        /// <summary>
        /// Enqueues a serialized event payload for downstream processing.
        /// </summary>
        public void Enqueue(string eventType, string payload)
        {
            if (string.IsNullOrWhiteSpace(eventType))
                throw new ArgumentException("eventType cannot be null or whitespace", nameof(eventType));
            if (payload == null)
                throw new ArgumentNullException(nameof(payload));

            lock (m_queueLock)
            {
                // Every event starts with a RetryCount of zero and a UTC enqueue time.
                m_queue.Enqueue(new QueuedEvent
                {
                    EventType = eventType,
                    Payload = payload,
                    QueuedAt = DateTime.UtcNow,
                    RetryCount = 0
                });
            }
        }

        /// <summary>
        /// Removes and returns the next queued event, or null when empty.
        /// </summary>
        public QueuedEvent Dequeue()
        {
            lock (m_queueLock)
            {
                if (m_queue.Count == 0)
                    return null;
                return m_queue.Dequeue();
            }
        }

        /// <summary>
        /// Gets the number of queued events.
        /// </summary>
        public int Count
        {
            get
            {
                lock (m_queueLock)
                {
                    return m_queue.Count;
                }
            }
        }

        /// <summary>
        /// Returns a snapshot copy of queued entries without mutating queue order.
        /// </summary>
        public QueuedEvent[] Snapshot()
        {
            lock (m_queueLock)
            {
                // ToArray copies the queue in FIFO order, so callers can iterate the result
                // without holding the lock.
                return m_queue.ToArray();
            }
        }

        /// <summary>
        /// Clears all pending queued entries in memory.
        /// </summary>
        public void Clear()
        {
            lock (m_queueLock)
            {
                m_queue.Clear();
            }
        }
    }

    /// <summary>
    /// Represents one in-memory event awaiting send processing.
    /// </summary>
    public class QueuedEvent
    {
        public string EventType { get; set; }
        public string Payload { get; set; }
        public DateTime QueuedAt { get; set; }
        public int RetryCount { get; set; }
    }
}

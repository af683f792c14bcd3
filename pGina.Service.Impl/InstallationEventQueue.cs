/*
 * A process-wide first-in, first-out queue of pending events, reached through a single lazily
 * created instance. Every member takes the same private lock, so single calls are atomic across
 * threads. SyncRoot exposes that lock so a caller can hold it across several calls, for example
 * Snapshot followed by ReplaceEntries. Peek and Dequeue return null on an empty queue instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace pGina.Service.Impl
{
    public sealed class InstallationEventQueue
    {
        /// <summary>
        /// Lazy&lt;T&gt; in its default thread-safe mode runs the constructor once, even if several
        /// threads read Instance at the same time first.
        /// </summary>
        private static readonly Lazy<InstallationEventQueue> s_instance =
            new Lazy<InstallationEventQueue>(() => new InstallationEventQueue());

        public static InstallationEventQueue Instance => s_instance.Value;

        private InstallationEventQueue()
        {
        }

        private readonly Queue<QueuedEvent> m_queue = new Queue<QueuedEvent>();
        private readonly object m_queueLock = new object();

        /// <summary>
        /// This is the very object every method locks on. Because C# locks are reentrant on the
        /// same thread, a caller holding SyncRoot can call Snapshot and then ReplaceEntries with no
        /// other thread changing the queue in between.
        /// </summary>
        public object SyncRoot => m_queueLock;

        /// <summary>
        /// A null, empty or whitespace event type throws, and so does a null payload; an empty
        /// payload string is accepted. Each entry is stamped with the UTC enqueue time and starts
        /// with a retry count of 0.
        /// </summary>
        public void Enqueue(string eventType, string payload)
        {
            if (string.IsNullOrWhiteSpace(eventType))
                throw new ArgumentException("eventType cannot be null or whitespace", nameof(eventType));
            if (payload == null)
                throw new ArgumentNullException(nameof(payload));

            lock (m_queueLock)
            {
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
        /// Returns null rather than letting Queue.Dequeue throw InvalidOperationException when the
        /// queue is empty.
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

        public QueuedEvent Peek()
        {
            lock (m_queueLock)
            {
                if (m_queue.Count == 0)
                    return null;
                // The returned object is the same instance that stays queued, so changes to it,
                // such as its retry count, are seen by a later Dequeue.
                return m_queue.Peek();
            }
        }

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

        public QueuedEvent[] Snapshot()
        {
            lock (m_queueLock)
            {
                // ToArray copies the entries in FIFO order, so the array is unaffected by later
                // queue changes, though the event objects themselves are shared.
                return m_queue.ToArray();
            }
        }

        /// <summary>
        /// Clears the queue, then enqueues entries in enumeration order. If enumerating entries
        /// throws partway through, the queue keeps only the entries added before the failure.
        /// </summary>
        public void ReplaceEntries(IEnumerable<QueuedEvent> entries)
        {
            if (entries == null)
                throw new ArgumentNullException(nameof(entries));

            lock (m_queueLock)
            {
                m_queue.Clear();
                foreach (var entry in entries)
                {
                    m_queue.Enqueue(entry);
                }
            }
        }
    }
}

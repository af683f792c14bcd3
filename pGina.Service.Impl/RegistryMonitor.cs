/*
 * Watches one subkey of HKEY_LOCAL_MACHINE on a background thread and raises RegistryChanged with
 * a before-and-after snapshot when its values differ from the last snapshot. Start caches the
 * key's values as strings, then starts a thread that opens the key, arms an asynchronous
 * RegNotifyChangeKeyValue on an event, and waits on that event together with the shared stop
 * event. On a signal, HandleRegistryChange rereads the values, compares them with the cache under
 * a lock, replaces the cache and notifies subscribers. Stop sets the flag and the stop event, then
 * joins the thread for up to five seconds before aborting it; Dispose just calls Stop.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using log4net;

namespace pGina.Service.Impl
{
    /// <summary>
    /// Monitors a registry key for value changes
    /// </summary>
    public class RegistryMonitor : IDisposable
    {
        private ILog m_logger = LogManager.GetLogger("pGina.RegistryMonitor");
        private Thread m_monitorThread;
        /// <summary>
        /// Written by Start and Stop, read by both monitor loops as their exit condition.
        /// </summary>
        private bool m_stopRequested;
        /// <summary>
        /// Manual-reset, so a single Set from Stop ends every later wait on it until Start resets
        /// it.
        /// </summary>
        private readonly ManualResetEvent m_stopEvent = new ManualResetEvent(false);
        private string m_registryPath;
        /// <summary>
        /// Maps each value name to its string form; it is only ever replaced as a whole, under
        /// m_cacheLock, never edited in place.
        /// </summary>
        private Dictionary<string, string> m_cachedValues = new Dictionary<string, string>();
        private readonly object m_cacheLock = new object();           

        /// <summary>
        /// Mirrors the Win32 notify-filter bits; the loop passes only REG_NOTIFY_CHANGE_LAST_SET,
        /// which fires when a value of the key is added, deleted or changed.
        /// </summary>
        [Flags]
        private enum REG_NOTIFY_FILTER : uint
        {
            REG_NOTIFY_CHANGE_NAME = 0x00000001,
            REG_NOTIFY_CHANGE_ATTRIBUTES = 0x00000002,
            REG_NOTIFY_CHANGE_LAST_SET = 0x00000004,
            REG_NOTIFY_CHANGE_SECURITY = 0x00000008,
        }

        /// <summary>
        /// Returns a Win32 error code, zero on success; with fAsynchronous true it returns at once
        /// and signals hEvent on the next change only, so the loop must re-arm it after each
        /// notification.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError = true)]
        private static extern int RegNotifyChangeKeyValue(
            SafeRegistryHandle hKey,
            bool bWatchSubtree,
            REG_NOTIFY_FILTER dwNotifyFilter,
            SafeWaitHandle hEvent,
            bool fAsynchronous);

        /// <summary>
        /// Raised on the monitor thread, and only when at least one value was added, changed or
        /// deleted.
        /// </summary>
        public event EventHandler<RegistryChangeNotification> RegistryChanged;

        /// <summary>
        /// The path is relative to HKEY_LOCAL_MACHINE; nothing is opened until Start.
        /// </summary>
        public RegistryMonitor(string registryPath)
        {
            m_registryPath = registryPath;
        }

        /// <summary>
        /// Start monitoring the registry path for changes
        /// </summary>
        public void Start()
        {
            // The cache is filled before the thread starts so the first notification has a
            // baseline; if that read fails the old cache stays, which starts out empty, so every
            // existing value would then be reported as new.
            m_logger.InfoFormat("Starting registry monitor for: {0}", m_registryPath);

            // Cache initial values
            CacheCurrentValues();

            // The flag and the stop event are reset so the monitor can be restarted after Stop.
            // The flag is not volatile; the thread rereads it only at the tops of its loops.
            m_stopRequested = false;
            m_stopEvent.Reset();
            // A background thread does not keep the process alive on its own.
            m_monitorThread = new Thread(MonitorRegistryChanges);
            m_monitorThread.IsBackground = true;
            m_monitorThread.Start();

            m_logger.InfoFormat("Registry monitor started successfully");
        }

        /// <summary>
        /// Stop monitoring
        /// </summary>
        public void Stop()
        {
            m_logger.InfoFormat("Stopping registry monitor");
            // The flag is set before the event so that a thread woken by the event sees the flag
            // already true in its loop condition.
            m_stopRequested = true;
            m_stopEvent.Set();

            // m_monitorThread is null if Start was never called, so Stop then only logs.
            if (m_monitorThread != null && m_monitorThread.IsAlive)
            {
                // Waits in the loop end as soon as m_stopEvent is set, so this timeout is reached
                // only when the thread is busy elsewhere, such as in a registry read or a
                // subscriber's handler.
                if (!m_monitorThread.Join(5000))
                {
                    m_logger.WarnFormat("Registry monitor thread did not stop gracefully, aborting");
                    try
                    {
                        // Abort raises ThreadAbortException on the monitor thread, which its loop
                        // catches; any exception thrown here is only logged.
                        m_monitorThread.Abort();
                    }
                    catch (Exception e)
                    {
                        m_logger.ErrorFormat("Error aborting monitor thread: {0}", e);
                    }
                }
            }

            m_logger.InfoFormat("Registry monitor stopped");
        }

        /// <summary>
        /// Main monitoring loop using RegNotifyChangeKeyValue
        /// </summary>
        private void MonitorRegistryChanges()
        {
            m_logger.DebugFormat("Registry monitor thread started");

            // Each pass reopens the key, so a key that is deleted and later recreated is found
            // again on a later pass.
            while (!m_stopRequested)
            {
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(m_registryPath))
                    {
                        if (key == null)
                        {
                            m_logger.WarnFormat("Registry key not found: {0}", m_registryPath);
                            m_stopEvent.WaitOne(5000); // Wait before retrying, or until Stop
                            continue;
                        }

                        // A fresh auto-reset event for each registration, disposed when the pass
                        // ends.
                        using (var eventHandle = new EventWaitHandle(false, EventResetMode.AutoReset))
                        {
                            var handle = eventHandle.SafeWaitHandle;

                            int result = RegNotifyChangeKeyValue(
                                key.Handle,
                                false, // Don't watch subtree, just this key
                                REG_NOTIFY_FILTER.REG_NOTIFY_CHANGE_LAST_SET,
                                handle,
                                true); // Asynchronous

                            // On failure the whole pass is retried after five seconds, reopening
                            // the key first.
                            if (result != 0)
                            {
                                m_logger.ErrorFormat("RegNotifyChangeKeyValue failed with error code: {0}", result);
                                m_stopEvent.WaitOne(5000);
                                continue;
                            }

                            m_logger.DebugFormat("Waiting for registry changes...");

                            // Wait for change or stop request (with timeout for periodic checks)
                            while (!m_stopRequested)
                            {
                                // Stop sets m_stopEvent, which ends the wait at once; the 30
                                // second timeout only rechecks m_stopRequested.
                                if (WaitHandle.WaitAny(new WaitHandle[] { eventHandle, m_stopEvent }, 30000) == 0) // 30 second timeout
                                {
                                    m_logger.InfoFormat("Registry change detected!");
                                    HandleRegistryChange();
                                    break; // Exit inner loop to re-register for next notification
                                }
                            }
                        }
                    }
                }
                catch (ThreadAbortException)
                {
                    m_logger.InfoFormat("Registry monitor thread is being aborted");
                    break;
                }
                catch (Exception e)
                {
                    // Any other failure, including one while opening the key, is logged and the
                    // outer loop retries after five seconds.
                    m_logger.ErrorFormat("Error in registry monitor loop: {0}", e);
                    m_stopEvent.WaitOne(5000); // Wait before retrying, or until Stop
                }
            }

            m_logger.DebugFormat("Registry monitor thread exiting");
        }

        /// <summary>
        /// Handle detected registry change
        /// </summary>
        private void HandleRegistryChange()
        {
            try
            {
                m_logger.InfoFormat("Processing registry change");

                // Read current values
                var currentValues = ReadCurrentValues();

                // Compare with cached values to detect specific changes
                Dictionary<string, string> previousValues;
                List<string> changedKeys = new List<string>();

                lock (m_cacheLock)
                {
                    // A private copy is taken so the notification's previous values do not share
                    // the cache dictionary.
                    previousValues = new Dictionary<string, string>(m_cachedValues);

                    // Find changed keys
                    foreach (var kvp in currentValues)
                    {
                        // Example: cache {A="1", B="2"} and current {A="1", B="3", C="x"} give
                        // changedKeys [B, C], since B differs and C is new.
                        if (!previousValues.ContainsKey(kvp.Key) || previousValues[kvp.Key] != kvp.Value)
                        {
                            changedKeys.Add(kvp.Key);
                            m_logger.InfoFormat("Value changed: {0} = '{1}' (was: '{2}')",
                                kvp.Key, kvp.Value,
                                previousValues.ContainsKey(kvp.Key) ? previousValues[kvp.Key] : "<not set>");
                        }
                    }

                    // Check for deleted values
                    foreach (var kvp in previousValues)
                    {
                        // Continuing the example, had B been removed instead, the entry would read
                        // "B (deleted)"; names only in the old snapshot carry that suffix.
                        if (!currentValues.ContainsKey(kvp.Key))
                        {
                            changedKeys.Add(kvp.Key + " (deleted)");
                            m_logger.InfoFormat("Value deleted: {0} (was: '{1}')", kvp.Key, kvp.Value);
                        }
                    }

                    // Update cache
                    m_cachedValues = currentValues;
                }

                // A notification with no difference, such as a value rewritten with the same data,
                // raises no event.
                if (changedKeys.Count > 0)
                {
                    // Notify listeners about the change
                    var notification = new RegistryChangeNotification(
                        m_registryPath,
                        DateTime.UtcNow,
                        new Dictionary<string, string>(currentValues),
                        previousValues,
                        new List<string>(changedKeys));

                    // Handlers run on the monitor thread outside the lock, after the cache is
                    // already replaced; an exception from a handler is caught below and logged, so
                    // monitoring continues.
                    RegistryChanged?.Invoke(this, notification);
                }
                else
                {
                    m_logger.DebugFormat("Registry change detected but no value differences found");
                }
            }
            catch (Exception e)
            {
                m_logger.ErrorFormat("Error handling registry change: {0}", e);
            }
        }

        /// <summary>
        /// Cache current registry values for comparison
        /// </summary>
        private void CacheCurrentValues()
        {
            try
            {
                m_logger.DebugFormat("Caching current registry values");
                // Any failure leaves the existing cache untouched and is only logged.
                var values = ReadCurrentValues();

                lock (m_cacheLock)
                {
                    m_cachedValues = values;
                }

                m_logger.InfoFormat("Cached {0} registry values", values.Count);
            }
            catch (Exception e)
            {
                m_logger.ErrorFormat("Error caching registry values: {0}", e);
            }
        }

        /// <summary>
        /// Read current registry values
        /// </summary>
        private Dictionary<string, string> ReadCurrentValues()
        {
            // A missing key or a failed read both yield an empty map, so callers cannot tell them
            // apart from a key with no values.
            var values = new Dictionary<string, string>();

            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(m_registryPath))
                {
                    if (key != null)
                    {
                        foreach (string valueName in key.GetValueNames())
                        {
                            object value = key.GetValue(valueName);
                            // Values are compared by their ToString text, so a DWORD becomes its
                            // decimal string; a null value is stored as an empty string.
                            values[valueName] = value?.ToString() ?? "";
                        }
                    }
                }
            }
            catch (Exception e)
            {
                m_logger.ErrorFormat("Error reading registry values: {0}", e);
            }

            return values;
        }

        /// <summary>
        /// Stop does not dispose m_stopEvent, so the monitor can still be started again afterwards.
        /// </summary>
        public void Dispose()
        {
            Stop();
        }
    }

    /// <summary>
    /// Event args for registry change notifications
    /// </summary>
    public class RegistryChangeNotification
    {
        /// <summary>
        /// Stores the references as given; HandleRegistryChange passes new copies of the current
        /// values and changed names, plus the snapshot copied under the lock.
        /// </summary>
        public RegistryChangeNotification(
            string registryPath,
            DateTime timestamp,
            Dictionary<string, string> currentValues,
            Dictionary<string, string> previousValues,
            List<string> changedKeys)
        {
            RegistryPath = registryPath;
            Timestamp = timestamp;
            CurrentValues = currentValues;
            PreviousValues = previousValues;
            ChangedKeys = changedKeys;
        }

        public string RegistryPath { get; }
        public DateTime Timestamp { get; }
        /// <summary>
        /// Exposed as read-only interfaces, so subscribers can read the snapshots but not change
        /// them through these properties.
        /// </summary>
        public IReadOnlyDictionary<string, string> CurrentValues { get; }
        public IReadOnlyDictionary<string, string> PreviousValues { get; }
        public IReadOnlyList<string> ChangedKeys { get; }
    }
}

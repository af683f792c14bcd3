/*
 * Wires the audit parts together and drives them over the service's life. The constructor builds
 * every collaborator once and gives them shared registry readers and one file lock. Start queues
 * any upgrade audit and processes the installation audit, then starts registry monitors and a
 * one-minute timer. Changes to watched registry values queue a configuration audit and send it at
 * once. The timer and the queue processor also call SendQueuedAudits, which snapshots the queue,
 * computes deltas against the latest server state, posts install and config envelopes and removes
 * what was handled. Stop queues any uninstall audit, halts the sources and persists the queue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using log4net;
using Newtonsoft.Json.Linq;

namespace pGina.Service.Impl
{
    /// <summary>
    /// Creates the audit parts, joins them and sets them going: lifecycle audits at start and
    /// stop, configuration audits on registry changes, and the scheduled send cycle.
    /// </summary>
    public class AuditService
    {
        /// <summary>
        /// OnRegistryChanged strips this suffix from a changed-value name, so deleting a watched
        /// value counts as a change to it.
        /// </summary>
        private const string DeletedValueSuffix = " (deleted)";
        /// <summary>
        /// Serves as both the first delay and the repeat interval, so the first scheduled send
        /// comes one minute after Start.
        /// </summary>
        private static readonly TimeSpan AuditCyclePeriod = TimeSpan.FromMinutes(1);

        private readonly ILog m_logger = LogManager.GetLogger(typeof(AuditService));

        /// <summary>
        /// Handed to the queue processor; always taken before the queue's SyncRoot.
        /// </summary>
        private readonly object m_installAuditFileLock = new object();

        /// <summary>
        /// Lets only one send run at a time.
        /// </summary>
        private readonly object m_sendLock = new object();

        private readonly InstallationStateTracker m_stateTracker;
        private readonly AuditPayloadBuilder m_payloadBuilder;
        private readonly AuditEndpointHelper m_endpointHelper;
        private readonly AuditDeliveryPolicy m_deliveryPolicy;
        private readonly AuditQueueManager m_queueManager;
        private readonly AuditQueueProcessor m_queueProcessor;
        private readonly AuditSender m_sender;
        private readonly AuditStateFetcher m_stateFetcher;
        private readonly AuditDeltaComputer m_deltaComputer;
        private readonly AuditPayloadProcessor m_payloadProcessor;
        /// <summary>
        /// Holds one monitor per key in the filter table. The monitors are created in the
        /// constructor but only started in Start.
        /// </summary>
        private readonly List<RegistryMonitor> m_registryMonitors = new List<RegistryMonitor>();
        /// <summary>
        /// Null until Start, and null again after Stop.
        /// </summary>
        private Timer m_auditCycle;

        public AuditService()
        {
            // These lambdas read the registry on every call, so a changed customer key, host or
            // API key takes effect at the next use without a restart.
            Func<string> getCustomerKey = () => RegistryHelper.GetCustomerKey(m_logger);
            Func<string> getHost = () => RegistryHelper.GetHost(m_logger);
            Func<string> getApiKey = () => RegistryHelper.GetCustomFolderValue("APIKey", m_logger);

            var deviceInfoCollector = new DeviceInfoCollector(m_logger);
            var configurationCollector = new ConfigurationCollector(m_logger);
            var deviceIdBuilder = new DeviceIdBuilder(m_logger, deviceInfoCollector);
            var agentVersionHelper = new AgentVersionHelper(m_logger);
            var fileManager = new AuditFileManager(m_logger, AuditConfiguration.InstallAuditFileMutexName);

            m_stateTracker = new InstallationStateTracker(m_logger);
            m_payloadBuilder = new AuditPayloadBuilder(
                m_logger,
                deviceInfoCollector,
                configurationCollector,
                deviceIdBuilder,
                getCustomerKey,
                () => RegistryHelper.GetForceMfaSetting(m_logger),
                agentVersionHelper.GetAgentVersion);
            m_endpointHelper = new AuditEndpointHelper(getHost);
            m_deliveryPolicy = new AuditDeliveryPolicy(
                m_logger,
                m_endpointHelper,
                new AuditHeaderHelper(m_logger, getCustomerKey, getApiKey));
            m_queueManager = new AuditQueueManager(m_logger, fileManager);
            // The processor gets the shared file lock, SendQueuedAudits as its send callback and
            // the cached eligibility. Sends it triggers after queueing therefore go through the
            // same locked path as the timer.
            m_queueProcessor = new AuditQueueProcessor(
                m_logger,
                fileManager,
                m_installAuditFileLock,
                m_payloadBuilder.BuildInstallationAuditPayload,
                SendQueuedAudits,
                m_deliveryPolicy.GetCachedEligibility);
            m_sender = new AuditSender(m_logger, getCustomerKey, getHost, getApiKey);
            m_stateFetcher = new AuditStateFetcher(
                m_logger,
                getCustomerKey,
                deviceIdBuilder.BuildDeterministicDeviceId,
                m_endpointHelper,
                getApiKey);
            m_deltaComputer = new AuditDeltaComputer(m_logger, configurationCollector);
            m_payloadProcessor = new AuditPayloadProcessor(m_logger);

            foreach (string registryPath in AuditConfiguration.ConfigRegistryKeyFilters.Keys)
            {
                var monitor = new RegistryMonitor(registryPath);
                monitor.RegistryChanged += OnRegistryChanged;
                m_registryMonitors.Add(monitor);
            }
        }

        /// <summary>
        /// Queues the upgrade audit when the upgrade marker is present, processes the installation
        /// audit, then starts the registry monitors and the scheduled audit cycle.
        /// </summary>
        public void Start()
        {
            // The upgrade entry is queued before the installation audit is processed, and the
            // processor is told whether that happened.
            bool upgradeHandled = HandleUpgradeAuditCreation();
            // The tests show the first call with no marker file returning true and a second call
            // returning false. Any earlier call would therefore hide the first installation from
            // this step.
            m_queueProcessor.ProcessInstallationAudit(m_stateTracker.IsFirstInstallation(), upgradeHandled);

            foreach (RegistryMonitor monitor in m_registryMonitors)
            {
                monitor.Start();
            }

            // The timer is created only after the initial processing and the monitors. It calls
            // SendQueuedAudits on a thread-pool thread, so it can overlap a registry-triggered
            // send; m_sendLock serialises them.
            m_auditCycle = new Timer(state => SendQueuedAudits(false), null, AuditCyclePeriod, AuditCyclePeriod);
        }

        /// <summary>
        /// Queues the uninstall audit when the uninstall marker is present, stops the cycle and
        /// the monitors, and persists what is still queued.
        /// </summary>
        public void Stop()
        {
            // The uninstall entry is queued while the timer and monitors still exist and before
            // the queue is persisted below.
            if (m_stateTracker.IsUninstallRequested())
            {
                // The flag and the installation marker are cleared inside the callback handed to
                // the processor rather than here, so both stay in place if the processor never
                // calls it.
                m_queueProcessor.QueueUninstallationAuditEntry(() =>
                {
                    m_stateTracker.ClearUninstallFlag();
                    m_stateTracker.RemoveInstallationMarker();
                });
            }

            // Disposing the timer stops further scheduled sends; a callback that has already
            // started may still finish.
            m_auditCycle?.Dispose();
            m_auditCycle = null;
            foreach (RegistryMonitor monitor in m_registryMonitors)
            {
                monitor.Stop();
            }

            // The queue is persisted last, after the timer and monitors that add entries have been
            // stopped.
            m_queueProcessor.PersistInstallationQueueToFile();
        }

        /// <summary>
        /// Queues the UPGRADED audit when the upgrade marker is present, clearing the marker once
        /// queued. Returns whether it was queued.
        /// </summary>
        private bool HandleUpgradeAuditCreation()
        {
            if (!m_stateTracker.IsUpgradeRequested())
            {
                return false;
            }

            // Only the callback sets this value, and it is read after QueueUpgradeAuditEntry
            // returns. Only a callback run before that return counts as queued.
            bool upgradeQueued = false;
            m_queueProcessor.QueueUpgradeAuditEntry(() =>
            {
                m_stateTracker.ClearUpgradeFlag();
                upgradeQueued = true;
            });
            return upgradeQueued;
        }

        /// <summary>
        /// Queues and sends a configuration audit when a changed value is one that the key's
        /// filter watches.
        /// </summary>
        internal void OnRegistryChanged(object sender, RegistryChangeNotification change)
        {
            // A path missing from the filter table is ignored.
            if (!AuditConfiguration.ConfigRegistryKeyFilters.TryGetValue(change.RegistryPath, out HashSet<string> watchedValues))
            {
                return;
            }

            // A name such as "EnableMotd (deleted)" is trimmed to "EnableMotd" before the lookup.
            // The suffix test is ordinal.
            bool watchedValueChanged = change.ChangedKeys.Any(name => watchedValues.Contains(
                name.EndsWith(DeletedValueSuffix, StringComparison.Ordinal) ? name.Substring(0, name.Length - DeletedValueSuffix.Length) : name));
            if (!watchedValueChanged)
            {
                m_logger.DebugFormat("Registry change under {0} touches no audited value", change.RegistryPath);
                return;
            }

            m_logger.InfoFormat("Audited configuration changed under {0}: {1}", change.RegistryPath, string.Join(", ", change.ChangedKeys));
            // The payload is built now, so it captures the registry as it stands when the change
            // is seen. The send follows at once instead of waiting for the timer.
            m_queueProcessor.QueueConfigurationAuditEntry(m_payloadBuilder.BuildConfigurationAuditPayload());
            SendQueuedAudits(true);
        }

        /// <summary>
        /// Sends the queued audits when delivery is allowed, then removes what was sent and what
        /// the service rejected. The processor calls it with true after queueing; the scheduled
        /// cycle calls it with false; both take the same path.
        /// </summary>
        internal void SendQueuedAudits(bool afterQueueing)
        {
            // Timer, registry-change and processor callers all pass through here one at a time, so
            // one snapshot is sent and removed before the next send reads the queue.
            lock (m_sendLock)
            {
                try
                {
                    // The eligibility is read before the refresh so a move from
                    // BlockedLegacyOnPrem to Eligible can be seen. Entries held on disk while
                    // blocked are then promoted into the queue before this snapshot is taken.
                    AuditSendEligibility previousEligibility = m_deliveryPolicy.GetCachedEligibility();
                    m_deliveryPolicy.RefreshIfStale();
                    if (previousEligibility == AuditSendEligibility.BlockedLegacyOnPrem
                        && m_deliveryPolicy.GetCachedEligibility() == AuditSendEligibility.Eligible)
                    {
                        m_queueProcessor.PromotePendingFromFileToQueue();
                    }

                    // When posting is not allowed, nothing is sent or removed in this call.
                    if (!m_deliveryPolicy.IsPostAllowed())
                    {
                        m_logger.InfoFormat("Audit send skipped: delivery eligibility is {0}", m_deliveryPolicy.GetCachedEligibility());
                        return;
                    }

                    // A snapshot is used, so entries queued during the send wait for the next one.
                    // The Included flags below are positions in this snapshot.
                    QueuedEvent[] snapshot = InstallationEventQueue.Instance.Snapshot();
                    if (snapshot.Length == 0)
                    {
                        return;
                    }

                    // The latest server-side states are the baseline for the deltas.
                    AuditStateResult latestState = m_stateFetcher.FetchLatestAuditState();
                    JObject installState = latestState.InstallState;
                    JObject configState = latestState.ConfigState;
                    JObject deviceState = latestState.DeviceState;
                    AuditPayloadsResult payloads = m_payloadProcessor.ProcessPayloads(snapshot, installState, configState, deviceState);
                    // The states are passed by ref and install payloads go before config payloads.
                    // Each payload's delta is therefore taken against the values left by the
                    // payload before it, not only against the fetched state.
                    foreach (JObject payload in payloads.InstallPayloads)
                    {
                        // With true, an install payload replaces the carried install state; with
                        // false, the install state is kept while config and device states still
                        // advance.
                        m_deltaComputer.ComputeDeltas(payload, ref installState, ref configState, ref deviceState, true);
                    }

                    foreach (JObject payload in payloads.ConfigPayloads)
                    {
                        m_deltaComputer.ComputeDeltas(payload, ref installState, ref configState, ref deviceState, false);
                    }

                    // Both envelopes are attempted even if one fails. Each reports its own success
                    // and the UUIDs the service rejected.
                    bool installSent = m_sender.SendAuditEnvelope(
                        payloads.InstallPayloads, m_endpointHelper.GetInstallationAuditEndpointUrl(), "install", out DefectedAuditsResult installDefects);
                    bool configSent = m_sender.SendAuditEnvelope(
                        payloads.ConfigPayloads, m_endpointHelper.GetConfigurationAuditEndpointUrl(), "config", out DefectedAuditsResult configDefects);

                    // The file lock is taken here, inside m_sendLock, and before the queue's
                    // SyncRoot, matching the order the processor uses.
                    lock (m_installAuditFileLock)
                    {
                        // Each envelope's Included flags travel with that envelope's own send
                        // result, so install and config removal are decided separately.
                        m_queueManager.RemoveProcessedEntries(
                            snapshot,
                            payloads.InstallIncluded,
                            installSent,
                            payloads.ConfigIncluded,
                            configSent,
                            m_queueProcessor.SynchronizeInstallationAuditFile);
                        // UUIDs rejected by both envelopes are removed in one pass; the tests show
                        // such a row ending up in the defected file.
                        m_queueManager.RemoveDefectedAudits(
                            installDefects.DefectedUuids.Concat(configDefects.DefectedUuids).ToList(),
                            AuditConfiguration.GetInstallAuditFilePath(),
                            m_queueProcessor.SynchronizeInstallationAuditFile);
                    }
                }
                catch (Exception ex)
                {
                    // Any failure is logged and swallowed, so a timer or registry callback does
                    // not throw out of here. Entries not yet removed stay for a later send.
                    m_logger.ErrorFormat("Error while sending queued audits: {0}", ex);
                }
            }
        }
    }
}

/*
 * Keeps the installation audit rows in installAudit.txt and the shared InstallationEventQueue in
 * step, as a write-through store. Each public entry point takes the supplied file lock, then the
 * queue's SyncRoot, changes the queue, and rewrites the file from a snapshot of the queue. Rows
 * reach the queue from the file when it is loaded or found empty, from payloads built by the
 * injected builder for a status, or from configuration payloads passed in. Sending is left to the
 * injected send callback. When the eligibility delegate reports BlockedLegacyOnPrem, the file
 * becomes the only store: queued rows are merged into it and the queue is emptied until
 * PromotePendingFromFileToQueue pulls them back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace pGina.Service.Impl
{
    /// <summary>
    /// Handles audit queue processing and file management operations.
    /// </summary>
    public class AuditQueueProcessor
    {
        private readonly ILog m_logger;
        private readonly AuditFileManager m_fileManager;
        /// <summary>
        /// Lock object shared with the caller. Every method here takes it before the queue's
        /// SyncRoot, so other code that takes both should use the same order.
        /// </summary>
        private readonly object m_installAuditFileLock;
        /// <summary>
        /// Turns a status string such as "UPGRADED" or "UNINSTALLED" into the JSON row that gets
        /// queued.
        /// </summary>
        private readonly Func<string, JObject> m_buildInstallationAuditPayload;
        /// <summary>
        /// Send callback. It is only ever called with true, and only after a successful enqueue or
        /// a first-install or upgrade pass.
        /// </summary>
        private readonly Action<bool> m_trySendInstallationAudits;
        /// <summary>
        /// Checked again on each use, so a change in eligibility applies at the next load, sync or
        /// persist.
        /// </summary>
        private readonly Func<AuditSendEligibility> m_getDeliveryEligibility;

        public AuditQueueProcessor(
            ILog logger,
            AuditFileManager fileManager,
            object installAuditFileLock,
            Func<string, JObject> buildInstallationAuditPayload,
            Action<bool> trySendInstallationAudits,
            Func<AuditSendEligibility> getDeliveryEligibility)
        {
            m_logger = logger ?? throw new ArgumentNullException(nameof(logger));
            m_fileManager = fileManager ?? throw new ArgumentNullException(nameof(fileManager));
            m_installAuditFileLock = installAuditFileLock ?? throw new ArgumentNullException(nameof(installAuditFileLock));
            m_buildInstallationAuditPayload = buildInstallationAuditPayload ?? throw new ArgumentNullException(nameof(buildInstallationAuditPayload));
            m_trySendInstallationAudits = trySendInstallationAudits ?? throw new ArgumentNullException(nameof(trySendInstallationAudits));
            // With no eligibility delegate the result is always Eligible, so the legacy on-prem
            // branches are never taken.
            m_getDeliveryEligibility = getDeliveryEligibility ?? (() => AuditSendEligibility.Eligible);
        }

        private bool IsLegacyOnPremBlocked()
        {
            return m_getDeliveryEligibility() == AuditSendEligibility.BlockedLegacyOnPrem;
        }

        /// <summary>
        /// Produces or synchronizes the installation audit file.
        /// </summary>
        /// <param name="isFirstInstall">True when installMarker.txt did not exist (fresh install).</param>
        /// <param name="upgradeAlreadyHandled">True when upgrade.txt existed at startup and was already
        /// queued by HandleUpgradeAuditCreation. In that case, reading installAudit.txt would
        /// re-add the same UPGRADED entry and cause duplicates — skip the file load.</param>
        public void ProcessInstallationAudit(bool isFirstInstall = false, bool upgradeAlreadyHandled = false)
        {
            // Any exception from directory creation, file I/O or the send callback is logged and
            // swallowed. A failure before the send means the send is skipped.
            try
            {
                string installAuditFilePath = GetInstallAuditFilePath();
                EnsureAuditDirectoryExists(installAuditFilePath);

                // Loading, syncing and logging run under both locks, so no other enqueue can come
                // between reading the file into the queue and rewriting the file from the queue.
                lock (m_installAuditFileLock)
                {
                    lock (InstallationEventQueue.Instance.SyncRoot)
                    {
                        LoadAuditEntriesFromFileIntoQueue(installAuditFilePath, upgradeAlreadyHandled);
                        // Every branch of this call only logs and returns. No row is added here.
                        CreateDefaultInstallationEntryIfNeeded(isFirstInstall, upgradeAlreadyHandled, installAuditFilePath);
                        // Rewrites the file from the queue, or merges the queue into the file and
                        // empties the queue in legacy on-prem mode.
                        SynchronizeInstallationAuditFileCore();
                        m_logger.InfoFormat("Installation audit processing complete. File should exist at: {0}", installAuditFilePath);
                    }
                }

                // Only immediately flush on first install or upgrade.
                // On a normal service restart, queue/installAudit flush happens at audit scheduled cycle instead.
                if (isFirstInstall || upgradeAlreadyHandled)
                {
                    m_trySendInstallationAudits(true);
                }
                else
                {
                    m_logger.Info("Service restart detected: skipping immediate installation audit flush.");
                }
            }
            catch (Exception ex)
            {
                m_logger.ErrorFormat("Error while processing installAudit.txt: {0}", ex);
                m_logger.ErrorFormat("Stack trace: {0}", ex.StackTrace);
            }
        }

        private void EnsureAuditDirectoryExists(string auditFilePath)
        {
            string logDir = Path.GetDirectoryName(auditFilePath);
            m_logger.InfoFormat("Processing installation audit. Target file: {0}", auditFilePath);

            if (!Directory.Exists(logDir))
            {
                Directory.CreateDirectory(logDir);
                m_logger.InfoFormat("Created log directory: {0}", logDir);
            }
        }

        private void LoadAuditEntriesFromFileIntoQueue(string auditFilePath, bool upgradeAlreadyHandled)
        {
            // In legacy on-prem mode the file rows are never copied into memory, so the later sync
            // has nothing extra to merge back.
            if (IsLegacyOnPremBlocked())
            {
                // On-prem-blocked lifecycle rows stay single-copy in installAudit.txt only.
                // No queue mirror — the backlog remains on disk.
                m_logger.Info("Skipping load from installAudit.txt into queue: legacy on-prem mode keeps backlog on disk only.");
                return;
            }
            // The count is read before any loading because the decision below depends on whether
            // the queue was already populated.
            int queueCountBeforeLoad = InstallationEventQueue.Instance.Count;
            m_logger.InfoFormat("Queue size before loading from file: {0}", queueCountBeforeLoad);

            JArray existingEntries = m_fileManager.ReadAuditEntriesFromFile(auditFilePath);
            // Without an upgrade the file is always loaded. With one, it is loaded only into an
            // empty queue. For example, with upgradeAlreadyHandled true and 2 rows already queued,
            // loadFromFile is false, and the later sync rewrites the file from those 2 queued rows
            // alone.
            bool loadFromFile = !upgradeAlreadyHandled || queueCountBeforeLoad == 0;

            if (existingEntries.Count > 0 && loadFromFile)
            {
                // Seeds the duplicate check with auditUUIDs already queued, compared
                // case-insensitively, so rows queued before this pass are not added twice.
                HashSet<string> knownUuids = CollectAuditUuidsPresentInQueue();
                int loaded = 0;
                int skippedUuid = 0;

                foreach (JToken entry in existingEntries)
                {
                    // A row without a string auditUUID gives null and is never treated as a
                    // duplicate, so it is always enqueued.
                    string fileAuditUuid = TryGetAuditUuidFromJToken(entry);
                    if (!string.IsNullOrWhiteSpace(fileAuditUuid)
                        && knownUuids.Contains(fileAuditUuid))
                    {
                        skippedUuid++;
                        m_logger.DebugFormat(
                            "Skipping installAudit.txt row already in queue (auditUUID={0}).",
                            fileAuditUuid);
                        continue;
                    }

                    if (entry is JObject jo)
                    {
                        // The event type comes from whether the row has an "install" property. A
                        // row with "install" becomes installation_audit and any other object
                        // becomes configuration_audit.
                        string evtType = jo["install"] != null
                            ? "installation_audit"
                            : "configuration_audit";
                        InstallationEventQueue.Instance.Enqueue(evtType, jo.ToString(Newtonsoft.Json.Formatting.None));
                    }
                    else
                    {
                        // A row that is not a JSON object is still enqueued, as
                        // installation_audit. The later snapshot skips it if its text does not
                        // parse as an object.
                        InstallationEventQueue.Instance.Enqueue("installation_audit", entry.ToString(Newtonsoft.Json.Formatting.None));
                    }

                    loaded++;
                    // Adding each loaded UUID also drops repeats inside the file itself. For
                    // example, two file rows with auditUUID "a" load once, and skippedUuid becomes
                    // 1.
                    if (!string.IsNullOrWhiteSpace(fileAuditUuid))
                        knownUuids.Add(fileAuditUuid);
                }

                m_logger.InfoFormat(
                    "Loaded {0} audit entry/entries into the queue from installAudit.txt ({1} skipped, duplicate auditUUID).",
                    loaded,
                    skippedUuid);
            }
            else if (existingEntries.Count > 0 && !loadFromFile)
            {
                m_logger.InfoFormat(
                    "Skipping load from file ({0} entries found) because upgrade was already handled and queue already has entries ({1}).",
                    existingEntries.Count, queueCountBeforeLoad);
            }
        }

        private void CreateDefaultInstallationEntryIfNeeded(bool isFirstInstall, bool upgradeAlreadyHandled, string auditFilePath)
        {
            if (upgradeAlreadyHandled)
            {
                m_logger.Info("Upgrade audit was already handled. Skipping creation of default installation audit entry.");
                return;
            }

            if (isFirstInstall)
            {
                m_logger.Info("First-time installation detected. Skipping service-synthesized COMPLETED (MSI enqueue is authoritative).");
                return;
            }

            m_logger.Info("Not first install and not upgrade scenario. Skipping default COMPLETED entry creation.");
        }

        public void QueueInstallationAuditEntry(string installationStatus, Action postEnqueueAction = null)
        {
            // Stays false unless both the enqueue and the file sync finish. If the sync throws
            // after the enqueue, the row stays queued but no post-action or send follows.
            bool auditEnqueued = false;

            m_logger.InfoFormat("=== QueueInstallationAuditEntry() called with status: {0} ===", installationStatus);

            try
            {
                lock (m_installAuditFileLock)
                {
                    lock (InstallationEventQueue.Instance.SyncRoot)
                    {
                        // An empty queue is refilled from the file first. Otherwise the rewrite
                        // below would replace the file with only the new row.
                        LoadExistingEntriesIfQueueEmpty();

                        m_logger.InfoFormat("Building installation audit payload with status: {0}", installationStatus);
                        // The builder runs while both locks are held. If it throws, the error is
                        // caught below and nothing is enqueued or sent.
                        JObject auditPayload = m_buildInstallationAuditPayload(installationStatus);
                        string auditEntry = auditPayload.ToString(Newtonsoft.Json.Formatting.None);
                        m_logger.InfoFormat("Audit payload created (length: {0} chars)", auditEntry.Length);
 
                        // Math.Min keeps Substring in range for payloads shorter than 200
                        // characters. "..." is appended either way.
                        m_logger.DebugFormat("Audit payload preview: {0}", auditEntry.Substring(0, Math.Min(200, auditEntry.Length)) + "...");
 
                        InstallationEventQueue.Instance.Enqueue("installation_audit", auditEntry);
                        m_logger.InfoFormat("Audit entry enqueued to InstallationEventQueue (status: {0})", installationStatus);

                        // In legacy on-prem mode this sync moves the new row into the file and
                        // empties the queue straight away.
                        SynchronizeInstallationAuditFileCore();
                        m_logger.Info("Installation audit file synchronized (write-through cache).");

                        auditEnqueued = true;
                        m_logger.InfoFormat("Successfully queued installation audit entry with status '{0}'.", installationStatus);
                    }
                }
            }
            catch (Exception ex)
            {
                m_logger.ErrorFormat("Error while queuing installation audit entry ({0}): {1}", installationStatus, ex);
            }
            // The post-action and the send run outside both locks, so they can take the locks
            // again without blocking on this call.
            if (!auditEnqueued)
                return;
            if (postEnqueueAction != null)
            {
                try
                {
                    // A failing post-action is only logged as a warning and does not stop the send
                    // below.
                    postEnqueueAction();
                }
                catch (Exception ex)
                {
                    m_logger.WarnFormat("Post-enqueue action for installation status '{0}' failed: {1}", installationStatus, ex);
                }
            }
            m_trySendInstallationAudits(true);
        }

        private void LoadExistingEntriesIfQueueEmpty()
        {
            // In legacy on-prem mode the queue is not refilled from the file, because the sync
            // that follows merges with the file directly.
            if (IsLegacyOnPremBlocked())
            {
                // Never load installAudit.txt rows into the queue in on-prem mode —
                // the file is the single source of truth until promotion.
                m_logger.Debug("Skipping load-if-empty: legacy on-prem mode (backlog remains on disk).");
                return;
            }

            string auditFilePath = GetInstallAuditFilePath();
            int queueCountBeforeLoad = InstallationEventQueue.Instance.Count;
            m_logger.InfoFormat("Queue size before loading existing entries: {0}", queueCountBeforeLoad);

            // Loads only into an empty queue. Unlike the load at startup, it ignores upgrade state
            // and performs no check against queued UUIDs, because there are none.
            if (queueCountBeforeLoad == 0)
            {
                JArray existingEntries = m_fileManager.ReadAuditEntriesFromFile(auditFilePath);
                if (existingEntries.Count > 0)
                {
                    m_logger.InfoFormat("Found {0} existing audit entries in file. Loading into queue to preserve them.", existingEntries.Count);

                    // A fresh case-insensitive set is used, so duplicates are removed only among
                    // the file's own rows.
                    HashSet<string> knownUuids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    int loadedEntries = 0;
                    int skippedUuid = 0;

                    foreach (JToken entry in existingEntries)
                    {
                        string fileAuditUuid = TryGetAuditUuidFromJToken(entry);
                        if (!string.IsNullOrWhiteSpace(fileAuditUuid)
                            && knownUuids.Contains(fileAuditUuid))
                        {
                            skippedUuid++;
                            m_logger.DebugFormat(
                                "Skipping duplicate installAudit.txt row during load-if-empty (auditUUID={0}).",
                                fileAuditUuid);
                            continue;
                        }

                        // Uses the same event-type rule as the startup load: "install" present
                        // means installation_audit, otherwise configuration_audit.
                        if (entry is JObject jo)
                        {
                            string evtType = jo["install"] != null ? "installation_audit" : "configuration_audit";
                            InstallationEventQueue.Instance.Enqueue(evtType, jo.ToString(Newtonsoft.Json.Formatting.None));
                        }
                        else
                        {
                            InstallationEventQueue.Instance.Enqueue("installation_audit", entry.ToString(Newtonsoft.Json.Formatting.None));
                        }

                        loadedEntries++;
                        if (!string.IsNullOrWhiteSpace(fileAuditUuid))
                            knownUuids.Add(fileAuditUuid);
                    }

                    m_logger.InfoFormat(
                        "Loaded {0} existing audit entries into queue ({1} duplicate file row(s) skipped).",
                        loadedEntries,
                        skippedUuid);
                }
            }
            else
            {
                m_logger.InfoFormat("Queue already has {0} entries. Skipping file load to avoid duplicates.", queueCountBeforeLoad);
            }
        }

        /// <summary>
        /// A null payload is ignored. This method has no try/catch and makes no send call, so I/O
        /// errors reach the caller and sending waits for another trigger.
        /// </summary>
        public void QueueConfigurationAuditEntry(JObject payload)
        {
            if (payload == null) return;

            lock (m_installAuditFileLock)
            {
                lock (InstallationEventQueue.Instance.SyncRoot)
                {
                    LoadExistingEntriesIfQueueEmpty();
                    string auditEntry = payload.ToString(Newtonsoft.Json.Formatting.None);
                    // The entry is typed configuration_audit whatever it contains. When it is
                    // later reloaded from the file, its type is derived again from the "install"
                    // property.
                    InstallationEventQueue.Instance.Enqueue("configuration_audit", auditEntry);
                    SynchronizeInstallationAuditFileCore();
                }
            }
        }


        public void QueueUpgradeAuditEntry(Action onUpgradeQueued)
        {
            m_logger.Info("=== QueueUpgradeAuditEntry() - Creating upgrade audit ===");
            m_logger.Info("Building upgrade audit payload with status: UPGRADED");

            // The callback runs only after the UPGRADED row was enqueued and the file synced. Its
            // exceptions are logged as warnings.
            QueueInstallationAuditEntry("UPGRADED", () =>
            {
                m_logger.Info("Post-enqueue action: Upgrade audit entry queued successfully.");
                m_logger.Info("Note: Install marker will NOT be removed on upgrade (it should persist).");
                onUpgradeQueued?.Invoke();
            });

            // Logged whether or not the enqueue succeeded, since QueueInstallationAuditEntry
            // reports failure only in the log.
            m_logger.Info("=== QueueUpgradeAuditEntry() completed ===");
        }

        public void QueueUninstallationAuditEntry(Action onUninstallQueued)
        {
            // The callback is skipped when enqueuing UNINSTALLED fails. A send follows only a
            // successful enqueue.
            QueueInstallationAuditEntry("UNINSTALLED", () =>
            {
                onUninstallQueued?.Invoke();
            });
        }

        public void SynchronizeInstallationAuditFile()
        {
            try
            {
                string auditFilePath = GetInstallAuditFilePath();
                string logDir = Path.GetDirectoryName(auditFilePath);
                // The directory is created before the locks are taken. The core sync repeats the
                // check under the locks.
                if (!Directory.Exists(logDir))
                {
                    Directory.CreateDirectory(logDir);
                    m_logger.InfoFormat("Created log directory during sync: {0}", logDir);
                }

                lock (m_installAuditFileLock)
                {
                    lock (InstallationEventQueue.Instance.SyncRoot)
                    {
                        SynchronizeInstallationAuditFileCore();
                    }
                }
            }
            catch (Exception ex)
            {
                m_logger.ErrorFormat("Error while synchronizing installAudit file: {0}", ex);
                m_logger.ErrorFormat("Stack trace: {0}", ex.StackTrace);
            }
        }

        /// <summary>
        /// The caller must hold both the file lock and the queue's SyncRoot. The snapshot, the file
        /// read and the write, and the queue replacement all rely on nothing else changing the
        /// queue meanwhile.
        /// </summary>
        private void SynchronizeInstallationAuditFileCore()
        {
            string auditFilePath = GetInstallAuditFilePath();
            string logDir = Path.GetDirectoryName(auditFilePath);
            if (!Directory.Exists(logDir))
            {
                Directory.CreateDirectory(logDir);
                m_logger.InfoFormat("Created log directory during sync: {0}", logDir);
            }

            // The snapshot is built before the eligibility check, so unparseable queued payloads
            // are dropped in both modes.
            JArray queueArray = BuildJArrayFromQueueSnapshot();
            if (IsLegacyOnPremBlocked())
            {
                // Combines the current file rows with the queue snapshot through
                // AuditInstallAuditMerger, then refreshes the customer id on every merged row
                // before writing.
                JArray merged = AuditInstallAuditMerger.MergePreferQueue(
                    m_fileManager.ReadAuditEntriesFromFile(auditFilePath),
                    queueArray);
                AuditPayloadCustomerIdRefresher.RefreshAllInArray(merged, m_logger);
                m_fileManager.WriteAuditEntriesToFile(auditFilePath, merged);
                // Once the merge is written, the queue is replaced with an empty list. Rows in
                // this mode then exist only in the file.
                InstallationEventQueue.Instance.ReplaceEntries(new System.Collections.Generic.List<QueuedEvent>());
                m_logger.InfoFormat(
                    "Legacy on-prem: merged installAudit file at {0} with {1} entries; in-memory queue cleared.",
                    auditFilePath,
                    merged.Count);
                return;
            }

            // In normal mode the file is overwritten with exactly the parsed queue. For example, 3
            // queued events of which 1 is invalid JSON leave a 2-row file, and file rows not in
            // the queue are dropped.
            m_fileManager.WriteAuditEntriesToFile(auditFilePath, queueArray);
            m_logger.InfoFormat("Synchronized installAudit file at {0} with {1} entries. File exists: {2}",
                auditFilePath, queueArray.Count, File.Exists(auditFilePath));
        }

        private JArray BuildJArrayFromQueueSnapshot()
        {
            // Works on a copy of the queue, so the queue's order and contents are not changed
            // here.
            QueuedEvent[] current = InstallationEventQueue.Instance.Snapshot();
            JArray arr = new JArray();
            foreach (var evt in current)
            {
                try
                {
                    // Parsing makes a new JObject. The customer-id refresh changes only this copy
                    // and the file output, never the queued payload string.
                    var jo = JObject.Parse(evt.Payload);
                    AuditPayloadCustomerIdRefresher.TryRefreshCustomerId(jo, m_logger);
                    arr.Add(jo);
                }
                catch (JsonException jsonEx)
                {
                    // Only JsonException is caught. That covers malformed text and JSON that is
                    // not an object, which are logged and left out of the array.
                    m_logger.ErrorFormat("Skipping invalid installation snapshot payload: {0}", jsonEx);
                }
            }
            return arr;
        }

        /// <summary>
        /// License transitioned to cloud-ready: pull pending FIFO rows from installAudit.txt into memory, then sync.
        /// </summary>
        public void PromotePendingFromFileToQueue()
        {
            try
            {
                string auditFilePath = GetInstallAuditFilePath();
                lock (m_installAuditFileLock)
                {
                    lock (InstallationEventQueue.Instance.SyncRoot)
                    {
                        // Starts from the auditUUIDs already queued, case-insensitively, so
                        // promotion does not duplicate rows queued in memory.
                        HashSet<string> knownUuids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        foreach (QueuedEvent evt in InstallationEventQueue.Instance.Snapshot())
                        {
                            string uid = TryGetPayloadAuditUuid(evt);
                            if (!string.IsNullOrWhiteSpace(uid))
                                knownUuids.Add(uid);
                        }

                        JArray fileEntries = m_fileManager.ReadAuditEntriesFromFile(auditFilePath);
                        int added = 0;
                        foreach (JToken tok in fileEntries)
                        {
                            // Unlike the two load methods, promotion skips file rows that are not
                            // JSON objects instead of enqueuing them as installation_audit.
                            if (!(tok is JObject jo))
                                continue;
                            JToken uuidToken = jo["auditUUID"];
                            // Only a string auditUUID counts. Rows without one are always
                            // promoted.
                            string auditUuid = uuidToken != null && uuidToken.Type == JTokenType.String ? uuidToken.Value<string>() : null;
                            if (!string.IsNullOrWhiteSpace(auditUuid) && knownUuids.Contains(auditUuid))
                                continue;
                            string evtType = jo["install"] != null
                                ? "installation_audit"
                                : "configuration_audit";
                            InstallationEventQueue.Instance.Enqueue(evtType, jo.ToString(Newtonsoft.Json.Formatting.None));
                            added++;
                            if (!string.IsNullOrWhiteSpace(auditUuid))
                                knownUuids.Add(auditUuid);
                        }

                        m_logger.InfoFormat("Promotion: loaded {0} pending audit row(s) from file into queue.", added);
                        // If eligibility still reports BlockedLegacyOnPrem at this point, this
                        // sync merges the promoted rows back into the file and empties the queue
                        // again. Promotion lasts only once the gate no longer blocks. No send is
                        // triggered here.
                        SynchronizeInstallationAuditFileCore();
                    }
                }
            }
            catch (Exception ex)
            {
                m_logger.ErrorFormat("Error promoting audits from file to queue: {0}", ex);
            }
        }

        private static string TryGetPayloadAuditUuid(QueuedEvent evt)
        {
            // A null event or a blank payload gives null, which callers treat as having no UUID.
            if (evt == null || string.IsNullOrWhiteSpace(evt.Payload))
                return null;
            try
            {
                JToken tok = JObject.Parse(evt.Payload);
                return TryGetAuditUuidFromJToken(tok);
            }
            catch
            {
                // Any parse failure gives null, so an unparseable queued payload never blocks a
                // file row with the same UUID.
                return null;
            }
        }

        private static string TryGetAuditUuidFromJToken(JToken token)
        {
            if (!(token is JObject jo))
                return null;
            JToken au = jo["auditUUID"];
            // A numeric or object auditUUID gives null, so such rows are never deduplicated.
            if (au == null || au.Type != JTokenType.String)
                return null;
            return au.Value<string>();
        }

        private HashSet<string> CollectAuditUuidsPresentInQueue()
        {
            // Case-insensitive, so "ABC" and "abc" in the queue count as one UUID.
            HashSet<string> known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (QueuedEvent evt in InstallationEventQueue.Instance.Snapshot())
            {
                string uid = TryGetPayloadAuditUuid(evt);
                if (!string.IsNullOrWhiteSpace(uid))
                    known.Add(uid);
            }

            return known;
        }

        /// <summary>
        /// Persists the current in-memory installation audit queue to installAudit.txt without
        /// triggering any send attempt.
        /// </summary>
        public void PersistInstallationQueueToFile()
        {
            // Follows the same steps as SynchronizeInstallationAuditFileCore, with its own copy of
            // the on-prem merge, so a change to one should be made in both. It never calls the
            // send callback.
            try
            {
                lock (m_installAuditFileLock)
                {
                    lock (InstallationEventQueue.Instance.SyncRoot)
                    {
                        string auditFilePath = GetInstallAuditFilePath();
                        string logDir = Path.GetDirectoryName(auditFilePath);
                        if (!Directory.Exists(logDir))
                        {
                            Directory.CreateDirectory(logDir);
                            m_logger.InfoFormat("Created log directory during persist: {0}", logDir);
                        }

                        JArray queueArray = BuildJArrayFromQueueSnapshot();
                        // In legacy on-prem mode the queue is merged into the file and emptied
                        // here as well, so persisting also drains memory.
                        if (IsLegacyOnPremBlocked())
                        {
                            JArray merged = AuditInstallAuditMerger.MergePreferQueue(
                                m_fileManager.ReadAuditEntriesFromFile(auditFilePath),
                                queueArray);
                            AuditPayloadCustomerIdRefresher.RefreshAllInArray(merged, m_logger);
                            m_fileManager.WriteAuditEntriesToFile(auditFilePath, merged);
                            InstallationEventQueue.Instance.ReplaceEntries(new System.Collections.Generic.List<QueuedEvent>());
                            m_logger.InfoFormat(
                                "Legacy on-prem persist: merged installAudit file with {0} entries; in-memory queue cleared.",
                                merged.Count);
                            return;
                        }

                        // Overwrites the file with the parsed queue only. Invalid queued payloads
                        // are left out, as in the core sync.
                        m_fileManager.WriteAuditEntriesToFile(auditFilePath, queueArray);
                        m_logger.InfoFormat("Persisted {0} installation audit entries to installAudit file.", queueArray.Count);
                    }
                }
            }
            catch (Exception ex)
            {
                m_logger.ErrorFormat("Error while persisting queue to installAudit.txt: {0}", ex);
            }
        }

        private string GetInstallAuditFilePath()
        {
            // The path is requested from AuditConfiguration on every call instead of being stored
            // in a field.
            return AuditConfiguration.GetInstallAuditFilePath();
        }
    }
}

using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace pGina.Service.Impl
{
    /// <summary>
    /// Handles queue synchronization and entry management for audit events.
    /// </summary>
    public class AuditQueueManager
    {
        private readonly ILog m_logger;
        private readonly AuditFileManager m_fileManager;

        public AuditQueueManager(ILog logger, AuditFileManager fileManager)
        {
            m_logger = logger ?? throw new ArgumentNullException(nameof(logger));
            m_fileManager = fileManager ?? throw new ArgumentNullException(nameof(fileManager));
        }

        /// <summary>
        /// Load existing entries from audit file if queue is empty (to preserve previously queued events).
        /// </summary>
        public void LoadExistingEntriesFromFileIfNeeded(string auditFilePath)
        {
            // Only load from file if queue is empty to avoid duplicates
            int currentQueueSize = InstallationEventQueue.Instance.Count;
            m_logger.InfoFormat("Queue size before loading existing entries: {0}", currentQueueSize);
            
            // A queue that is not empty is taken as already holding the file contents, so loading
            // is skipped to avoid enqueuing each record twice.
            if (currentQueueSize == 0)
            {
                JArray existingEntries = m_fileManager.ReadAuditEntriesFromFile(auditFilePath);
                if (existingEntries.Count > 0)
                {
                    m_logger.InfoFormat("Found {0} existing audit entries in file. Loading into queue to preserve them.", existingEntries.Count);
                    // Load existing entries into queue so they're not lost
                    // Convert JTokens back to strings and determine event type
                    foreach (JToken entry in existingEntries)
                    {
                        // Determine event type from the payload structure
                        JObject entryObj = entry as JObject;
                        if (entryObj != null)
                        {
                            // Objects with an install section are queued as installation audits
                            // and all others as configuration audits, the same test
                            // ProcessPayloads uses as its fallback.
                            string eventType = entryObj["install"] != null ? "installation_audit" : "configuration_audit";
                            InstallationEventQueue.Instance.Enqueue(eventType, entryObj.ToString(Formatting.None));
                        }
                        else
                        {
                            // Fallback: enqueue with default type if structure is unclear
                            InstallationEventQueue.Instance.Enqueue("installation_audit", entry.ToString(Formatting.None));
                        }
                    }
                    m_logger.InfoFormat("Loaded {0} existing audit entries into queue.", existingEntries.Count);
                }
            }
            else
            {
                m_logger.InfoFormat("Queue already has {0} entries. Skipping file load to avoid duplicates.", currentQueueSize);
            }
        }

        /// <summary>
        /// Remove processed entries from the queue after successful send.
        /// </summary>
        public void RemoveProcessedEntries(
            QueuedEvent[] processedSnapshot,
            bool[] installIncluded,
            bool installSent,
            bool[] configIncluded,
            bool configSent,
            Action synchronizeFile)
        {
            // When nothing was sent there is nothing to remove, and the file is not rewritten.
            if (!installSent && !configSent)
            {
                return;
            }

            if (processedSnapshot == null)
            {
                m_logger.Warn("processedSnapshot is null, cannot remove entries");
                return;
            }

            // The queue is snapshotted and replaced under one lock, so an enqueue from another
            // thread cannot land between the two steps and be lost.
            lock (InstallationEventQueue.Instance.SyncRoot)
            {
                QueuedEvent[] currentEntries = InstallationEventQueue.Instance.Snapshot();
                if (currentEntries == null)
                {
                    m_logger.Warn("currentEntries is null, cannot remove entries");
                    return;
                }

                var remainingEntries = new List<QueuedEvent>(currentEntries.Length);
                for (int i = 0; i < currentEntries.Length; i++)
                {
                    bool shouldRemove = false;
                    // Indexes are matched by position, so this assumes the first entries of the
                    // current queue are still the processed snapshot in the same order. Entries
                    // past the snapshot's length are always kept.
                    if (i < processedSnapshot.Length && processedSnapshot[i] != null)
                    {
                        bool isInstallType = AuditEventClassifier.IsInstallationEventType(processedSnapshot[i].EventType);
                        // The type is taken from the queued event type alone, not from the
                        // payload's install section that ProcessPayloads also checks.
                        if (isInstallType && installSent && installIncluded[i])
                        {
                            shouldRemove = true;
                        }
                        else if (!isInstallType && configSent && configIncluded[i])
                        {
                            shouldRemove = true;
                        }
                    }

                    if (!shouldRemove)
                    {
                        remainingEntries.Add(currentEntries[i]);
                    }
                }

                InstallationEventQueue.Instance.ReplaceEntries(remainingEntries);
                synchronizeFile?.Invoke();
            }
        }

        /// <summary>
        /// Remove audits from queue and file by their auditUUIDs.
        /// </summary>
        /// <param name="defectedUuids">List of auditUUIDs to remove</param>
        /// <param name="auditFilePath">Path to the audit file (the install audit file is used when empty)</param>
        /// <param name="synchronizeFile">Action to synchronize the file after removal (can be null)</param>
        public void RemoveDefectedAudits(List<string> defectedUuids, string auditFilePath, Action synchronizeFile)
        {
            if (defectedUuids == null || defectedUuids.Count == 0)
            {
                return;
            }

            m_logger.WarnFormat("Removing {0} defected audit(s) from queue and file", defectedUuids.Count);

            // Convert to HashSet for faster lookup
            var defectedUuidSet = new HashSet<string>(defectedUuids, StringComparer.OrdinalIgnoreCase);

            // Track payloads removed from the queue (the actual audit payloads, not the queue wrappers)
            var removedPayloads = new List<JToken>();

            // Remove from queue
            lock (InstallationEventQueue.Instance.SyncRoot)
            {
                QueuedEvent[] currentEntries = InstallationEventQueue.Instance.Snapshot();
                if (currentEntries == null)
                {
                    m_logger.Warn("currentEntries is null, cannot remove defected audits from queue");
                    return;
                }

                var remainingEntries = new List<QueuedEvent>(currentEntries.Length);
                int removedFromQueue = 0;

                foreach (QueuedEvent entry in currentEntries)
                {
                    // Null or empty entries are kept because they carry no auditUUID to match.
                    if (entry == null || string.IsNullOrWhiteSpace(entry.Payload))
                    {
                        remainingEntries.Add(entry);
                        continue;
                    }

                    try
                    {
                        // Parse payload to extract auditUUID
                        // The queue stores payloads as strings
                        JToken payloadToken = JToken.Parse(entry.Payload);
                        string auditUuid = null;

                        // Extract auditUUID from the top level only
                        if (payloadToken.Type == JTokenType.Object)
                        {
                            var payloadObj = (JObject)payloadToken;
                            
                            // auditUUID should be at the top level
                            JToken topLevelUuid = payloadObj["auditUUID"];
                            if (topLevelUuid != null && topLevelUuid.Type == JTokenType.String)
                            {
                                auditUuid = topLevelUuid.Value<string>();
                            }
                        }

                        // Check if this auditUUID is in our defected list
                        if (!string.IsNullOrWhiteSpace(auditUuid) && defectedUuidSet.Contains(auditUuid))
                        {
                            m_logger.WarnFormat("Removing defected audit from queue: UUID={0}", auditUuid);
                            removedFromQueue++;

                            // Add the parsed payload token (the actual audit payload JObject, without queue wrapper)
                            removedPayloads.Add(payloadToken.DeepClone());
                        }
                        else
                        {
                            remainingEntries.Add(entry);
                        }
                    }
                    catch (JsonException parseError)
                    {
                        m_logger.WarnFormat("Could not parse audit payload to check UUID, keeping entry: {0}", parseError.Message);
                        // Keep the entry if we can't parse it
                        remainingEntries.Add(entry);
                    }
                    catch (Exception ex)
                    {
                        m_logger.WarnFormat("Error checking audit UUID, keeping entry: {0}", ex.Message);
                        remainingEntries.Add(entry);
                    }
                }

                InstallationEventQueue.Instance.ReplaceEntries(remainingEntries);
                m_logger.InfoFormat("Removed {0} defected audit(s) from queue", removedFromQueue);
            }

            // Remove from file
            try
            {
                // Get file path if not provided
                if (string.IsNullOrWhiteSpace(auditFilePath))
                {
                    // With no path given, the install audit file is cleaned.
                    auditFilePath = AuditConfiguration.GetInstallAuditFilePath();
                }

                if (!File.Exists(auditFilePath))
                {
                    m_logger.DebugFormat("Audit file does not exist, skipping file cleanup: {0}", auditFilePath);
                }
                else
                {
                    // Read all entries from file
                    JArray fileEntries = m_fileManager.ReadAuditEntriesFromFile(auditFilePath);
                    // Records found only in the file are removed there but are not added to the
                    // defected-audits file; that file receives only payloads removed from the
                    // queue.
                    if (fileEntries == null || fileEntries.Count == 0)
                    {
                        m_logger.DebugFormat("Audit file is empty, nothing to remove");
                    }
                    else
                    {
                        var remainingFileEntries = new List<JToken>();
                        int removedFromFile = 0;

                        foreach (JToken fileEntry in fileEntries)
                        {
                            if (fileEntry == null)
                            {
                                remainingFileEntries.Add(fileEntry);
                                continue;
                            }

                            try
                            {
                                // Extract auditUUID from the top level only
                                string auditUuid = null;

                                if (fileEntry.Type == JTokenType.Object)
                                {
                                    var entryObj = (JObject)fileEntry;
                                    
                                    // auditUUID should be at the top level
                                    JToken topLevelUuid = entryObj["auditUUID"];
                                    if (topLevelUuid != null && topLevelUuid.Type == JTokenType.String)
                                    {
                                        auditUuid = topLevelUuid.Value<string>();
                                    }
                                }

                                // Check if this auditUUID is in our defected list
                                if (!string.IsNullOrWhiteSpace(auditUuid) && defectedUuidSet.Contains(auditUuid))
                                {
                                    m_logger.WarnFormat("Removing defected audit from file: UUID={0}", auditUuid);
                                    removedFromFile++;
                                    // Don't add to remaining entries
                                }
                                else
                                {
                                    remainingFileEntries.Add(fileEntry);
                                }
                            }
                            catch (Exception ex)
                            {
                                m_logger.WarnFormat("Error checking audit UUID in file entry, keeping entry: {0}", ex.Message);
                                // Keep the entry if we can't parse it
                                remainingFileEntries.Add(fileEntry);
                            }
                        }

                        // Write back cleaned entries
                        JArray cleanedEntries = new JArray(remainingFileEntries);
                        m_fileManager.WriteAuditEntriesToFile(auditFilePath, cleanedEntries);

                        m_logger.InfoFormat("Removed {0} defected audit(s) from file", removedFromFile);
                    }
                }
            }
            catch (Exception ex)
            {
                m_logger.ErrorFormat("Error removing defected audits from file: {0}", ex);
            }

            try
            {
                // Store removed payloads in defected audits file
                if (removedPayloads.Count > 0)
                {
                    // This runs even when the audit file is missing, empty or failed to be
                    // rewritten, so payloads removed from the queue are still stored.
                    string defectedAuditsFilePath = AuditConfiguration.GetDefectedAuditsFilePath();
                    m_fileManager.AppendDefectedAuditsToFile(defectedAuditsFilePath, removedPayloads);
                    m_logger.InfoFormat("Stored {0} defected audit(s) in defected audits file: {1}", 
                        removedPayloads.Count, defectedAuditsFilePath);
                }

                // Synchronize file after removal
                if (synchronizeFile != null)
                {
                    synchronizeFile();
                }
            }
            catch (Exception ex)
            {
                // Errors from the file steps are logged, not thrown, and the queue removal done
                // above stays in effect.
                m_logger.ErrorFormat("Error removing defected audits from file: {0}", ex);
                m_logger.ErrorFormat("Stack trace: {0}", ex.StackTrace);
            }
        }
    }
}

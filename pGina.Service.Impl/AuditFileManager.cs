/*
 * Reads and writes audit record files as JSON. Either a bare array or an object whose data
 * property holds the array is accepted, and the object form is always written. The three file
 * operations each run under a named system mutex, waited on for up to 15 seconds; with the default
 * Global name it is shared by every process on the machine. Reads fail soft by returning an empty
 * array, writes log and rethrow, and defected-audit appends log and swallow errors.
 * AppendDefectedAuditsToFile reads the file, filters duplicates by auditUUID and rewrites it
 * within one hold of the lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace pGina.Service.Impl
{
    /// <summary>
    /// Manages all file I/O operations for audit files (install, defected audits).
    /// </summary>
    public class AuditFileManager
    {
        private readonly ILog m_logger;
        /// <summary>
        /// Name of the mutex every file operation of this instance takes. The default is in the
        /// Windows Global namespace, so it is visible across sessions.
        /// </summary>
        private readonly string m_mutexName;

        public AuditFileManager(ILog logger, string mutexName = null)
        {
            this.m_logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.m_mutexName = mutexName ?? @"Global\InstallAuditFileLock";
        }

        /// <summary>
        /// Read audit entries from a file.
        /// </summary>
        public JArray ReadAuditEntriesFromFile(string filePath)
        {
            // mutexAcquired decides whether finally releases: releasing a mutex this thread does
            // not own throws, so after a timed-out wait the handle is only disposed.
            Mutex mutex = null;
            bool mutexAcquired = false;

            try
            {
                mutex = new Mutex(false, this.m_mutexName);
                // On timeout the read returns an empty array, which callers cannot tell apart from
                // a missing or empty file.
                mutexAcquired = mutex.WaitOne(TimeSpan.FromSeconds(15), false);

                if (!mutexAcquired)
                {
                    m_logger.WarnFormat("Could not acquire file lock for reading {0}", filePath);
                    return new JArray();
                }

                if (!File.Exists(filePath))
                {
                    return new JArray();
                }

                string content = File.ReadAllText(filePath);
                if (string.IsNullOrWhiteSpace(content))
                {
                    return new JArray();
                }

                // Malformed JSON makes Parse throw; the catch below turns that into an empty array
                // with an error log.
                JToken root = JToken.Parse(content);

                if (root.Type == JTokenType.Array)
                {
                    // A bare array is returned as the parsed instance itself.
                    return (JArray)root;
                }

                if (root.Type == JTokenType.Object)
                {
                    var objectRoot = root as JObject;
                    if (objectRoot != null)
                    {
                        var records = objectRoot["data"] as JArray;
                        if (records != null)
                        {
                            // For the enveloped form, a new array is built from the items of data.
                            return new JArray(records);
                        }
                    }
                }

                // Any other shape, such as an object whose data is missing or not an array, or a
                // scalar root, is logged and treated as empty.
                m_logger.WarnFormat("Unexpected install audit file format at {0}.", filePath);
                return new JArray();
            }
            catch (Exception ex)
            {
                m_logger.ErrorFormat("Error reading install audit file {0}: {1}", filePath, ex);
                return new JArray();
            }
            finally
            {
                if (mutexAcquired && mutex != null)
                {
                    mutex.ReleaseMutex();
                }
                mutex?.Dispose();
            }
        }

        /// <summary>
        /// Write audit entries to a file.
        /// </summary>
        public void WriteAuditEntriesToFile(string filePath, JArray audits)
        {
            if (audits == null)
            {
                m_logger.WarnFormat("WriteAuditEntriesToFile skipped: audits is null for path {0}", filePath ?? "<null>");
                return;
            }

            Mutex mutex = null;
            bool mutexAcquired = false;

            try
            {
                mutex = new Mutex(false, this.m_mutexName);
                mutexAcquired = mutex.WaitOne(TimeSpan.FromSeconds(15), false);

                if (!mutexAcquired)
                {
                    m_logger.WarnFormat("Could not acquire file lock for writing {0}", filePath);
                    // Unlike reading, a lock timeout throws. The catch below logs it and rethrows,
                    // so callers learn that nothing was written.
                    throw new InvalidOperationException("Could not acquire install audit file lock for writing");
                }

                string directory = Path.GetDirectoryName(filePath);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                    m_logger.InfoFormat("Created directory for file: {0}", directory);
                }

                // Records are wrapped as {"data": [...]} and indented, and the file is replaced in
                // full rather than appended to.
                string jsonArray = CreateInstallationEnvelopeFromRecords(audits).ToString(Formatting.Indented);
                File.WriteAllText(filePath, jsonArray);

                m_logger.InfoFormat("Successfully wrote {0} install entries to file: {1}", audits.Count, filePath);
            }
            catch (Exception ex)
            {
                m_logger.ErrorFormat("Error writing install audit file {0}: {1}", filePath, ex);
                throw;
            }
            finally
            {
                if (mutexAcquired && mutex != null)
                {
                    mutex.ReleaseMutex();
                }
                mutex?.Dispose();
            }
        }

        /// <summary>
        /// Parse audits from JSON string.
        /// </summary>
        public JArray ParseAudits(string content)
        {
            // Only a bare array parses here; an enveloped object fails as a JArray and, like
            // invalid JSON, yields an empty array.
            if (string.IsNullOrWhiteSpace(content))
            {
                return new JArray();
            }

            try
            {
                return JArray.Parse(content);
            }
            catch (JsonException ex)
            {
                m_logger.WarnFormat("Audit file contained invalid JSON. Details: {0}", ex);
                return new JArray();
            }
        }

        /// <summary>
        /// Append defected audits to a file, creating its directory if needed.
        /// Checks for duplicates based on auditUUID before appending.
        /// </summary>
        public void AppendDefectedAuditsToFile(string defectedAuditsFilePath, List<JToken> defectedAudits)
        {
            // An empty or null batch returns before the lock is taken or the file is touched.
            if (defectedAudits == null || defectedAudits.Count == 0)
            {
                return;
            }

            Mutex mutex = null;
            bool mutexAcquired = false;

            try
            {
                mutex = new Mutex(false, this.m_mutexName);
                mutexAcquired = mutex.WaitOne(TimeSpan.FromSeconds(15), false);

                if (!mutexAcquired)
                {
                    m_logger.WarnFormat("Could not acquire file lock for appending defected audits to {0}", defectedAuditsFilePath);
                    // On lock timeout the batch is dropped after a warning; nothing is thrown and
                    // nothing is written.
                    return;
                }

                // Ensure directory exists
                string directory = Path.GetDirectoryName(defectedAuditsFilePath);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                    m_logger.InfoFormat("Created directory for defected audits file: {0}", directory);
                }

                // Read existing defected audits
                JArray existingDefectedAudits = new JArray();
                // UUIDs are compared ignoring case, so values that differ only in letter case
                // count as duplicates.
                HashSet<string> existingAuditUuids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                if (File.Exists(defectedAuditsFilePath))
                {
                    // If the existing file cannot be parsed, the warning is logged and the rewrite
                    // below replaces the file with the new batch alone.
                    try
                    {
                        string content = File.ReadAllText(defectedAuditsFilePath);
                        if (!string.IsNullOrWhiteSpace(content))
                        {
                            JToken root = JToken.Parse(content);
                            
                            if (root.Type == JTokenType.Array)
                            {
                                // A bare array is reused as parsed and new audits are added to it;
                                // enveloped data is copied into a new array first.
                                existingDefectedAudits = (JArray)root;
                            }
                            else if (root.Type == JTokenType.Object)
                            {
                                var objectRoot = root as JObject;
                                if (objectRoot != null)
                                {
                                    var records = objectRoot["data"] as JArray;
                                    if (records != null)
                                    {
                                        existingDefectedAudits = new JArray(records);
                                    }
                                }
                            }

                            // Extract existing audit UUIDs for duplicate checking
                            foreach (var audit in existingDefectedAudits)
                            {
                                var auditEventObj = audit as JObject;
                                
                                if (auditEventObj != null)
                                {
                                    var uuidToken = auditEventObj["auditUUID"];
                                    // Only non-blank string auditUUID values enter the set;
                                    // records with any other value can never cause a later audit
                                    // to be skipped.
                                    if (uuidToken != null && uuidToken.Type == JTokenType.String)
                                    {
                                        string uuid = uuidToken.Value<string>();
                                        if (!string.IsNullOrWhiteSpace(uuid))
                                        {
                                            existingAuditUuids.Add(uuid);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        m_logger.WarnFormat("Could not parse existing defected audits file, will create new one: {0}", ex.Message);
                    }
                }

                // Filter out duplicates: only append audits that don't already exist
                int appendedCount = 0;
                foreach (var defectedAudit in defectedAudits)
                {
                    string auditUuid = null;
                    var defectedAuditObj = defectedAudit as JObject;
                    
                    if (defectedAuditObj != null)
                    {
                        var uuidToken = defectedAuditObj["auditUUID"];
                        if (uuidToken != null && uuidToken.Type == JTokenType.String)
                        {
                            auditUuid = uuidToken.Value<string>();
                        }
                    }

                    // If no UUID found or UUID not in existing set, it's not a duplicate - append it
                    if (string.IsNullOrWhiteSpace(auditUuid) || !existingAuditUuids.Contains(auditUuid))
                    {
                        existingDefectedAudits.Add(defectedAudit);
                        appendedCount++;
                        // Add to tracking set to avoid duplicates within same batch
                        if (!string.IsNullOrWhiteSpace(auditUuid))
                        {
                            existingAuditUuids.Add(auditUuid);
                        }
                    }
                    else
                    {
                        m_logger.DebugFormat("Skipping duplicate defected audit UUID: {0}", auditUuid);
                    }
                }

                // Write back to file
                string jsonArray = CreateInstallationEnvelopeFromRecords(existingDefectedAudits).ToString(Formatting.Indented);
                // The whole file is rewritten in the data envelope, existing records first and new
                // ones after.
                File.WriteAllText(defectedAuditsFilePath, jsonArray);

                // The skipped count is the batch size minus the appended count, so it includes
                // in-batch repeats as well as matches against the file.
                m_logger.InfoFormat("Appended {0} new defected audit(s) to file (skipped {1} duplicate(s)): {2}",
                    appendedCount, defectedAudits.Count - appendedCount, defectedAuditsFilePath);
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed here, so callers are not told when an append
                // failed.
                m_logger.ErrorFormat("Error appending defected audits to file {0}: {1}", defectedAuditsFilePath, ex);
            }
            finally
            {
                if (mutexAcquired && mutex != null)
                {
                    mutex.ReleaseMutex();
                }
                mutex?.Dispose();
            }
        }

        /// <summary>
        /// Builds the {"data": [...]} envelope used by both writers. Json.NET adds a copy when a
        /// token already has a parent, so the source array keeps its items.
        /// </summary>
        private JObject CreateInstallationEnvelopeFromRecords(System.Collections.Generic.IEnumerable<JToken> records)
        {
            var dataArray = new JArray();
            foreach (var record in records)
            {
                dataArray.Add(record);
            }

            return new JObject { ["data"] = dataArray };
        }
    }

}

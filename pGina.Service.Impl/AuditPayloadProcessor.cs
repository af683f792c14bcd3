using System;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace pGina.Service.Impl
{
    /// <summary>
    /// Handles processing of queued audit payloads and separation by type (install vs config).
    /// </summary>
    public class AuditPayloadProcessor
    {
        private readonly ILog m_logger;

        public AuditPayloadProcessor(ILog logger)
        {
            m_logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Process queue snapshot and separate payloads by type (install vs config).
        /// </summary>
        /// <param name="snapshot">Queue snapshot to process</param>
        /// <param name="installState">Admin-requested install state</param>
        /// <param name="configState">Admin-requested config state</param>
        /// <param name="deviceState">Admin-requested device state</param>
        /// <returns>Container with separated payloads</returns>
        public AuditPayloadsResult ProcessPayloads(
            QueuedEvent[] snapshot,
            JObject installState,
            JObject configState,
            JObject deviceState)
        {
            if (snapshot == null)
            {
                throw new ArgumentNullException(nameof(snapshot));
            }

            JArray installPayloads = new JArray();
            JArray configPayloads = new JArray();

            // The flags are indexed like the snapshot, so index i refers to the same queue entry
            // in both arrays; RemoveProcessedEntries relies on this.
            bool[] installIncluded = new bool[snapshot.Length];
            bool[] configIncluded = new bool[snapshot.Length];

            for (int i = 0; i < snapshot.Length; i++)
            {
                QueuedEvent entry = snapshot[i];
                // Skipped entries leave both flags false, so they stay in the queue after a send.
                if (entry == null)
                {
                    m_logger.WarnFormat("Skipping null audit event at queue index {0}", i);
                    continue;
                }

                if (string.IsNullOrWhiteSpace(entry.Payload))
                {
                    m_logger.WarnFormat("Skipping empty audit payload at queue index {0}", i);
                    continue;
                }

                JObject payload;
                try
                {
                    payload = JObject.Parse(entry.Payload);
                }
                catch (JsonException parseError)
                {
                    // Only JSON errors are caught; a payload whose top level is not an object also
                    // ends up here, because JObject.Parse rejects it.
                    m_logger.ErrorFormat("Skipping malformed audit payload at queue index {0}: {1}", i, parseError.Message);
                    continue;
                }

                if (payload == null)
                {
                    m_logger.WarnFormat("Parsed payload is null at queue index {0}", i);
                    continue;
                }

                // Separate payloads by type
                // Use event type first (fast path), then check for install section as fallback
                bool isInstallPayload = AuditEventClassifier.IsInstallationEventType(entry.EventType) || 
                                       payload["install"] != null;
                
                // A payload goes into exactly one of the two groups, never both.
                if (isInstallPayload)
                {
                    // This is an installation audit - include it in install file
                    installPayloads.Add(payload);
                    installIncluded[i] = true;
                }
                else
                {
                    // This is a configuration audit - include it in config file
                    configPayloads.Add(payload);
                    configIncluded[i] = true;
                }
            }

            return new AuditPayloadsResult
            {
                InstallPayloads = installPayloads,
                ConfigPayloads = configPayloads,
                InstallIncluded = installIncluded,
                ConfigIncluded = configIncluded
            };
        }
    }

    /// <summary>
    /// Result container for processed audit payloads.
    /// </summary>
    public class AuditPayloadsResult
    {
        public JArray InstallPayloads { get; set; }
        public JArray ConfigPayloads { get; set; }
        public bool[] InstallIncluded { get; set; }
        public bool[] ConfigIncluded { get; set; }
    }
}

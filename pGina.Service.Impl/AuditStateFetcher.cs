/*
 * Downloads the backend's last recorded audit state for this device with a GET request to
 * {base}/api/v1/audit/mfa/device/{customerKey}/{deviceId}/latest and splits the JSON into install,
 * config and device sections. The customer key and device id come from delegates read on each
 * call, the base URL from AuditEndpointHelper, and the request headers from AuditHeaderHelper.
 * Missing input, an empty body, a parse error and a network error are all logged rather than
 * thrown, and each leaves the affected sections as empty objects. After a successful parse, two
 * logging helpers report the audit metadata and selected keys of each section.
 */
using System;
using System.Net;
using Newtonsoft.Json.Linq;
using log4net;

namespace pGina.Service.Impl
{
    /// <summary>
    /// Handles fetching the latest audit state from the backend.
    /// </summary>
    public class AuditStateFetcher
    {
        private readonly ILog m_logger;
        private readonly Func<string> m_getCustomerKey;
        private readonly Func<string> m_getDeviceId;
        private readonly AuditEndpointHelper m_auditEndpointHelper;
        private readonly AuditHeaderHelper m_headerHelper;

        public AuditStateFetcher(
            ILog logger,
            Func<string> getCustomerKey,
            Func<string> getDeviceId,
            AuditEndpointHelper auditEndpointHelper,
            Func<string> getApiKey)
        {
            m_logger = logger ?? throw new ArgumentNullException("logger");
            m_getCustomerKey = getCustomerKey ?? throw new ArgumentNullException("getCustomerKey");
            m_getDeviceId = getDeviceId ?? throw new ArgumentNullException("getDeviceId");
            m_auditEndpointHelper = auditEndpointHelper ?? throw new ArgumentNullException("auditEndpointHelper");
            // Built here from the same customer key delegate as the URL, so the headers and the
            // path use the values read from that delegate.
            m_headerHelper = new AuditHeaderHelper(logger, getCustomerKey, getApiKey);
        }

        /// <summary>
        /// Fetches the latest audit state from the backend endpoint.
        /// Returns empty sections when the state cannot be fetched.
        /// </summary>
        /// <returns>Audit state result with install, config, and device sections</returns>
        public AuditStateResult FetchLatestAuditState()
        {
            var result = new AuditStateResult();

            try
            {
                // Validate required input
                var customerKey = m_getCustomerKey?.Invoke();
                var deviceId = m_getDeviceId?.Invoke();
                
                // Both values are needed because both become path segments of the URL.
                if (string.IsNullOrWhiteSpace(customerKey) || string.IsNullOrWhiteSpace(deviceId))
                {
                    m_logger.WarnFormat("Cannot fetch latest audit state: customerKey={0}, deviceId={1}",
                        string.IsNullOrWhiteSpace(customerKey) ? "missing" : "present",
                        string.IsNullOrWhiteSpace(deviceId) ? "missing" : "present");
                    return result;
                }

                // Get endpoint URL
                var normalizedBaseUrl = m_auditEndpointHelper.GetNormalizedBaseUrl();
                if (string.IsNullOrWhiteSpace(normalizedBaseUrl))
                {
                    m_logger.Warn("Cannot fetch latest audit state: normalized base URL is null or empty");
                    return result;
                }

                // EscapeDataString percent-encodes reserved characters. A device id "a/b" becomes
                // "a%2Fb" and stays one path segment.
                var url = $"{normalizedBaseUrl}/api/v1/audit/mfa/device/{Uri.EscapeDataString(customerKey)}/{Uri.EscapeDataString(deviceId)}/latest";
                
                m_logger.InfoFormat("=== Fetching latest audit state ===");
                m_logger.InfoFormat("Endpoint URL: {0}", url);
                m_logger.InfoFormat("CustomerKey: {0}", customerKey);

                using (var client = new WebClient())
                {
                    // Add authentication headers
                    var headers = m_headerHelper.GenerateAuditHeaders();
                    foreach (var header in headers)
                    {
                        client.Headers.Add(header.Key, header.Value);
                        m_logger.DebugFormat("Added header: {0} = {1}", header.Key, 
                            header.Key == "Authorization" ? header.Value.Substring(0, Math.Min(16, header.Value.Length)) + "..." : header.Value);
                    }

                    // An HTTP error status makes DownloadString throw a WebException, which ends
                    // in the catch below with every section still empty.
                    var response = client.DownloadString(url);
                    
                    m_logger.InfoFormat("=== Latest audit state response received ===");
                    m_logger.InfoFormat("Response length: {0} characters", response?.Length ?? 0);

                    if (string.IsNullOrWhiteSpace(response))
                    {
                        m_logger.Warn("Latest state endpoint returned empty response. Deltas will be empty.");
                        return result;
                    }

                    m_logger.DebugFormat("Raw response: {0}", response);

                    // This throws when the top level is not an object. Because the section
                    // assignments come after it, all three sections then stay empty.
                    var payload = JObject.Parse(response);

                    // Extract state sections, falling back to empty ones
                    result.InstallState = payload["install"] as JObject ?? new JObject();
                    result.ConfigState = payload["config"] as JObject ?? new JObject();
                    result.DeviceState = payload["device"] as JObject ?? new JObject();

                    // Log audit metadata
                    LogAuditSection(payload);

                    // Log details about states
                    LogStateDetails(result);
                }
            }
            catch (Exception ex)
            {
                // Because the section assignments come before the logging calls, an exception
                // raised while logging still leaves the parsed sections in the result.
                m_logger.WarnFormat("Failed to fetch latest audit state: {0}", ex.Message);
                m_logger.DebugFormat("Exception details: {0}", ex);
            }

            return result;
        }

        /// <summary>
        /// Logs nothing unless "audit" is an object; in that case even the "fetched successfully"
        /// line is skipped. Each field is logged only if present.
        /// </summary>
        private void LogAuditSection(JObject payload)
        {
            var auditObj = payload["audit"] as JObject;
            if (auditObj != null)
            {
                var logId = auditObj["logId"];
                var eventType = auditObj["eventType"];
                var status = auditObj["status"];
                
                m_logger.InfoFormat("Latest audit state fetched successfully");
                if (logId != null)
                {
                    m_logger.InfoFormat("  Audit LogId: {0}", logId.ToString());
                }
                if (eventType != null)
                {
                    m_logger.InfoFormat("  Event Type: {0}", eventType.ToString());
                }
                if (status != null)
                {
                    m_logger.InfoFormat("  Status: {0}", status.ToString());
                }
            }
        }

        /// <summary>
        /// Counts are the numbers of top-level properties in each section. Selected keys are logged
        /// at debug level only for non-empty sections, and a missing key returns null from the
        /// indexer and is skipped.
        /// </summary>
        private void LogStateDetails(AuditStateResult result)
        {
            m_logger.InfoFormat("  Install section keys: {0}", result.InstallState.Count);
            m_logger.InfoFormat("  Config section keys: {0}", result.ConfigState.Count);
            m_logger.InfoFormat("  Device section keys: {0}", result.DeviceState.Count);

            if (result.InstallState.Count > 0)
            {
                var installStatus = result.InstallState["installationStatus"];
                var version = result.InstallState["version"];
                if (installStatus != null)
                {
                    m_logger.DebugFormat("    Install status: {0}", installStatus.ToString());
                }
                if (version != null)
                {
                    m_logger.DebugFormat("    Version: {0}", version.ToString());
                }
            }

            if (result.ConfigState.Count > 0)
            {
                var lastConfigUpdate = result.ConfigState["lastConfigUpdate"];
                var forceMfa = result.ConfigState["forceMfaEnabled"];
                if (lastConfigUpdate != null)
                {
                    m_logger.DebugFormat("    Last config update: {0}", lastConfigUpdate.ToString());
                }
                if (forceMfa != null)
                {
                    m_logger.DebugFormat("    Force MFA enabled: {0}", forceMfa.ToString());
                }
            }

            if (result.DeviceState.Count > 0)
            {
                var deviceName = result.DeviceState["deviceName"];
                var macAddress = result.DeviceState["macAddress"];
                if (deviceName != null)
                {
                    m_logger.DebugFormat("    Device name: {0}", deviceName.ToString());
                }
                if (macAddress != null)
                {
                    m_logger.DebugFormat("    MAC address: {0}", macAddress.ToString());
                }
            }
        }
    }

    /// <summary>
    /// Result of fetching the latest audit state.
    /// </summary>
    public class AuditStateResult
    {
        /// <summary>
        /// These default to empty objects, so callers can read Count or index by name without null
        /// checks; FetchLatestAuditState never assigns null to them.
        /// </summary>
        public JObject InstallState { get; set; } = new JObject();
        public JObject ConfigState { get; set; } = new JObject();
        public JObject DeviceState { get; set; } = new JObject();
    }
}

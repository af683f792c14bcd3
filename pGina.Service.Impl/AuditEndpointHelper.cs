using System;
using log4net;

namespace pGina.Service.Impl
{
    /// <summary>
    /// Helper class for managing audit endpoint URLs and cloud host configuration.
    /// </summary>
    public class AuditEndpointHelper
    {
        /// <summary>
        /// Read on every call, so a registry change takes effect without rebuilding the helper.
        /// </summary>
        private readonly Func<string> m_getHostFromRegistry;

        public AuditEndpointHelper(Func<string> getHostFromRegistry)
        {
            m_getHostFromRegistry = getHostFromRegistry ?? throw new ArgumentNullException(nameof(getHostFromRegistry));
        }

        /// <summary>
        /// Get the normalized base URL without any API paths, with trailing slash removed and /moas suffix stripped.
        /// Appends /services/digital-audit for audit endpoints.
        /// </summary>
        public string GetNormalizedBaseUrl()
        {
            // Registry is the source of truth; fall back to default host.
            string host = this.m_getHostFromRegistry.Invoke();

            // Null, empty or whitespace-only host falls back to the built-in default.
            if (string.IsNullOrWhiteSpace(host))
            {
                host = "https://login.telnevo.com/moas";
            }

            // Remove /moas suffix if present (case-insensitive)
            if (host.EndsWith("/moas", StringComparison.OrdinalIgnoreCase))
            {
                host = host.Substring(0, host.Length - "/moas".Length);
            }
            else if (host.EndsWith("/moas/", StringComparison.OrdinalIgnoreCase))
            {
                host = host.Substring(0, host.Length - "/moas/".Length);
            }

            // Remove trailing slash if present
            if (host.EndsWith("/"))
            {
                // Only one trailing slash is removed here, and the host is not trimmed, unlike
                // GetRegistryHostUrl.
                host = host.Substring(0, host.Length - 1);
            }

            // Return base URL with /services/digital-audit path
            return host + "/services/digital-audit";
        }

        /// <summary>
        /// Get the audit endpoint URL for agent installation.
        /// Returns: https://host/services/digital-audit/api/v1/audit/mfa/agent/install
        /// </summary>
        public string GetInstallationAuditEndpointUrl()
        {
            string baseUrl = GetNormalizedBaseUrl();
            return baseUrl + "/api/v1/audit/mfa/agent/install";
        }

        /// <summary>
        /// Get the audit endpoint URL for agent configuration.
        /// Returns: https://host/services/digital-audit/api/v1/audit/mfa/agent/config
        /// </summary>
        public string GetConfigurationAuditEndpointUrl()
        {
            string baseUrl = GetNormalizedBaseUrl();
            return baseUrl + "/api/v1/audit/mfa/agent/config";
        }

        /// <summary>
        /// Get the health check endpoint URL for digital audit service.
        /// Returns: https://host/services/digital-audit/actuator/health
        /// </summary>
        public string GetInstallationHealthCheckUrl()
        {
            string baseUrl = GetNormalizedBaseUrl();
            return baseUrl + "/actuator/health";
        }

        /// <summary>
        /// Get the registry host URL (uses registry or defaults to login.telnevo.com/moas).
        /// This is for non-audit endpoints that use the registry directly.
        /// </summary>
        public string GetRegistryHostUrl()
        {
            string host = this.m_getHostFromRegistry.Invoke();

            if (string.IsNullOrWhiteSpace(host))
            {
                host = "https://login.telnevo.com/moas";
            }

            var normalized = host.Trim();
            while (normalized.EndsWith("/"))
            {
                normalized = normalized.Substring(0, normalized.Length - 1).Trim();
            }

            return normalized;
        }

        /// <summary>
        /// Get the API settings URL using registry host.
        /// Returns: {registryHost}/api/settings
        /// </summary>
        public string GetApiSettingsUrl()
        {
            string registryHost = GetRegistryHostUrl();
            return registryHost + "/api/settings";
        }
    }

}

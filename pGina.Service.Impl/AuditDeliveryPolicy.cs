/*
 * Decides whether audit events may be POSTed by downloading a settings document over HTTP, pulling
 * a version string out of it and comparing that with a configured minimum server version.
 * RefreshIfStale fetches and evaluates the settings, then stores the result and an expiry under a
 * shared lock. IsPostAllowed and GetCachedEligibility only read that cached value. A registry
 * switch turns the gate off, in which case nothing is fetched and posting is always allowed. With
 * the gate on, IsPostAllowed returns false until a RefreshIfStale call has cached Eligible,
 * because the cache starts out Unknown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using log4net;
using Newtonsoft.Json.Linq;

namespace pGina.Service.Impl
{
    /// <summary>
    /// Caches upstream settings pipeline state (<c>data.version</c> vs minimum on-prem audit server),
    /// centralizes settings HTTP fetch policy, and gates audit POST eligibility.
    /// </summary>
    public sealed class AuditDeliveryPolicy
    {
        private readonly ILog m_logger;
        private readonly AuditEndpointHelper m_endpointHelper;
        private readonly AuditHeaderHelper m_headerHelper;
        /// <summary>
        /// Guards m_cachedEligibility and m_cacheExpiresUtc, which RefreshIfStale writes while
        /// other threads read them.
        /// </summary>
        private readonly object m_sync = new object();

        private AuditSendEligibility m_cachedEligibility = AuditSendEligibility.Unknown;
        private DateTime m_cacheExpiresUtc = DateTime.MinValue;

        public AuditDeliveryPolicy(ILog logger, AuditEndpointHelper endpointHelper, AuditHeaderHelper headerHelper)
        {
            m_logger = logger ?? throw new ArgumentNullException(nameof(logger));
            m_endpointHelper = endpointHelper ?? throw new ArgumentNullException(nameof(endpointHelper));
            m_headerHelper = headerHelper ?? throw new ArgumentNullException(nameof(headerHelper));
        }

        /// <summary>
        /// Fetches settings when the cache entry has expired (or was never populated). No-op when the gate is disabled.
        /// </summary>
        public void RefreshIfStale()
        {
            if (!RegistryHelper.GetEnableAuditSendEligibilityGate(m_logger))
            {
                return;
            }

            string apiUrl;
            lock (m_sync)
            {
                // Unknown is never served from cache, so after a failed or unparseable fetch every
                // call downloads again, whatever the expiry says.
                if (DateTime.UtcNow < m_cacheExpiresUtc && m_cachedEligibility != AuditSendEligibility.Unknown)
                {
                    return;
                }
            }

            // The HTTP call runs outside the lock, so a slow request (up to the 15-second
            // timeouts) does not block IsPostAllowed readers.
            apiUrl = m_endpointHelper.GetApiSettingsUrl();
            try
            {
                // GetResponse throws on network errors, timeouts and non-success statuses, and all
                // of these land in the catch below, which caches Unknown.
                string body = DownloadSettings(apiUrl);
                AuditSendEligibility next = EvaluateSettingsResponse(body);
                lock (m_sync)
                {
                    m_cachedEligibility = next;
                    // Eligible and BlockedLegacyOnPrem are held for the configured duration. An
                    // Unknown result is stored too, but the freshness check above does not honour
                    // it.
                    m_cacheExpiresUtc = DateTime.UtcNow.Add(AuditConfiguration.AuditSettingsPolicyCacheDuration);
                }

                m_logger.InfoFormat(
                    "Audit delivery policy refreshed from {0}: eligibility={1}, cache until {2:o}",
                    apiUrl,
                    next,
                    m_cacheExpiresUtc);
            }
            catch (Exception ex)
            {
                lock (m_sync)
                {
                    m_cachedEligibility = AuditSendEligibility.Unknown;
                    m_cacheExpiresUtc = DateTime.UtcNow.Add(AuditConfiguration.AuditSettingsPolicyCacheDuration);
                }

                m_logger.WarnFormat(
                    "Audit delivery policy refresh failed ({0}): {1}. POST will be skipped (fail-closed).",
                    apiUrl,
                    ex.Message);
            }
        }

        /// <summary>
        /// When the eligibility gate is enabled, audit POSTs run only if the cached state is <see cref="AuditSendEligibility.Eligible"/>.
        /// </summary>
        public bool IsPostAllowed()
        {
            // The registry is read on every call, so turning the gate off lets posts through at
            // once, even while the cache holds Unknown or BlockedLegacyOnPrem.
            if (!RegistryHelper.GetEnableAuditSendEligibilityGate(m_logger))
            {
                return true;
            }

            lock (m_sync)
            {
                // Unknown and BlockedLegacyOnPrem both deny, so network and parse failures block
                // posting.
                return m_cachedEligibility == AuditSendEligibility.Eligible;
            }
        }

        public AuditSendEligibility GetCachedEligibility()
        {
            lock (m_sync)
            {
                return m_cachedEligibility;
            }
        }

        /// <summary>
        /// Looks for version first inside a data object and then at the root. For example,
        /// {"data":{"version":"v2.3.1-beta"}} parses to 2.3.1 and is blocked only if that is below
        /// AuditConfiguration.MinimumOnPremAuditServerVersion. A blank body, invalid JSON, a
        /// non-object root or an unparseable version give Unknown.
        /// </summary>
        internal static AuditSendEligibility EvaluateSettingsResponse(string jsonBody)
        {
            if (string.IsNullOrWhiteSpace(jsonBody))
            {
                return AuditSendEligibility.Unknown;
            }

            JToken root;
            try
            {
                root = JToken.Parse(jsonBody);
            }
            catch
            {
                return AuditSendEligibility.Unknown;
            }

            JObject rootObj = root as JObject;
            if (rootObj == null)
            {
                return AuditSendEligibility.Unknown;
            }

            // When data is missing or is not an object, the root itself is searched, so a flat
            // {"version":"1.4"} also works.
            JObject data = rootObj;
            if (rootObj["data"] != null && rootObj["data"].Type == JTokenType.Object)
            {
                data = (JObject)rootObj["data"];
            }

            JToken versionToken = data["version"];
            if ((versionToken == null || versionToken.Type == JTokenType.Null) && data != rootObj)
            {
                versionToken = rootObj["version"];
            }

            // Omit or null: pipeline may not expose semver (e.g. custom endpoint) — allow POST.
            if (versionToken == null || versionToken.Type == JTokenType.Null)
            {
                return AuditSendEligibility.Eligible;
            }

            // Non-string tokens are rendered as text, so a numeric 2 becomes "2" and then version
            // 2.0.0.
            string versionText =
                versionToken.Type == JTokenType.String ? (string)versionToken : versionToken.ToString();
            if (string.IsNullOrWhiteSpace(versionText))
            {
                return AuditSendEligibility.Eligible;
            }

            Version parsed = ParseSemverToVersion(versionText);
            if (parsed == null)
            {
                return AuditSendEligibility.Unknown;
            }

            if (parsed < AuditConfiguration.MinimumOnPremAuditServerVersion)
            {
                return AuditSendEligibility.BlockedLegacyOnPrem;
            }

            return AuditSendEligibility.Eligible;
        }

        /// <summary>
        /// Sends a GET with 15-second timeouts and returns the body decoded as UTF-8. Any header
        /// that Headers.Add rejects, such as a restricted one, is logged at debug level and skipped
        /// instead of failing the request.
        /// </summary>
        private string DownloadSettings(string url)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";
            request.Timeout = 15000;
            request.ReadWriteTimeout = 15000;

            foreach (KeyValuePair<string, string> kvp in m_headerHelper.GenerateAuditHeaders())
            {
                try
                {
                    request.Headers.Add(kvp.Key, kvp.Value);
                }
                catch (Exception ex)
                {
                    m_logger.DebugFormat("Skipping header {0}: {1}", kvp.Key, ex.Message);
                }
            }

            using (WebResponse response = request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            using (StreamReader reader =
                new StreamReader(stream ?? Stream.Null, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        internal static Version ParseSemverToVersion(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
            {
                return null;
            }

            string trimmed = input.Trim();
            if (trimmed.StartsWith("v", StringComparison.OrdinalIgnoreCase))
            {
                trimmed = trimmed.Substring(1);
            }

            // Everything from the first '-' or '+' onward is pre-release or build text and is
            // dropped.
            for (int i = 0; i < trimmed.Length; i++)
            {
                if (trimmed[i] == '-' || trimmed[i] == '+')
                {
                    trimmed = trimmed.Substring(0, i);
                    break;
                }
            }

            string[] parts = trimmed.Split('.');
            if (parts.Length == 0)
            {
                return null;
            }

            int major = ParseInt(parts, 0);
            int minor = parts.Length > 1 ? ParseInt(parts, 1) : 0;
            int build = parts.Length > 2 ? ParseInt(parts, 2) : 0;

            try
            {
                return new Version(major, minor, build);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads a segment's leading digits: "10abc" gives 10, and "abc" or "" gives 0. A digit run
        /// too large for int fails TryParse, which also leaves 0.
        /// </summary>
        private static int ParseInt(string[] parts, int index)
        {
            if (index >= parts.Length)
            {
                return 0;
            }

            string seg = parts[index];
            int end = seg.Length;
            for (int i = 0; i < seg.Length; i++)
            {
                if (!char.IsDigit(seg[i]))
                {
                    end = i;
                    break;
                }
            }

            if (end == 0)
            {
                return 0;
            }

            int.TryParse(seg.Substring(0, end), out int value);
            return value;
        }
    }
}

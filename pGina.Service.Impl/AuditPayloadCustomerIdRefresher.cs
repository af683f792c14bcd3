/*
 * Rewrites the customer ID in queued audit payloads with the value currently stored in the
 * registry, so events queued before a customer key was set carry the live one when sent. Only the
 * audit section and its actor and target objects are touched; config, device and install sections
 * keep whatever they hold.
 */
using System;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Win32;

namespace pGina.Service.Impl
{
    /// <summary>
    /// Helper class for refreshing customer ID in audit payloads from Registry
    /// </summary>
    public static class AuditPayloadCustomerIdRefresher
    {
        /// <summary>
        /// Refresh customer ID in JObject audit payload from Registry
        /// </summary>
        public static bool TryRefreshCustomerId(JObject payload, ILog logger)
        {
            // Each early false return leaves the payload unchanged.
            if (payload == null)
            {
                return false;
            }

            // The registry is read on every call, so RefreshAllInArray reads it once for each
            // object in the array.
            string liveCustomerId = RegistryHelper.GetCustomerKey(logger);
            // Blank, whitespace-only and "UnknownCustomer" values in any letter case are refused,
            // so a placeholder never overwrites a real ID.
            if (!IsUsableCustomerId(liveCustomerId))
            {
                return false;
            }

            var audit = payload["audit"] as JObject;
            if (audit == null)
            {
                return false;
            }

            // Captured before the overwrite so the log below can show the old value.
            string originalCustomerId = audit["customerId"]?.Value<string>();

            // Update audit section
            audit["customerId"] = liveCustomerId;

            // Actor and target are optional; a payload missing either one is still updated and
            // still returns true.
            var actor = audit["actor"] as JObject;
            if (actor != null)
            {
                actor["customerId"] = liveCustomerId;
            }

            var target = audit["target"] as JObject;
            if (target != null)
            {
                target["customerId"] = liveCustomerId;
            }

            // Ordinal comparison means only a real change is logged; rewriting an identical ID
            // stays silent.
            if (!string.Equals(originalCustomerId, liveCustomerId, StringComparison.Ordinal))
            {
                string auditUuid = payload["auditUUID"]?.Value<string>() ?? "(unknown)";
                logger?.DebugFormat(
                    "Refreshed audit customerId from '{0}' to '{1}' (auditUUID={2})",
                    originalCustomerId ?? "(null)",
                    liveCustomerId,
                    auditUuid);
            }

            return true;
        }

        /// <summary>
        /// Refresh customer IDs in all JObject payloads in an array
        /// </summary>
        public static void RefreshAllInArray(JArray records, ILog logger)
        {
            // Elements that are not JSON objects are skipped, and each element's true or false
            // result is discarded.
            if (records == null)
            {
                return;
            }

            foreach (JToken token in records)
            {
                if (token is JObject obj)
                {
                    TryRefreshCustomerId(obj, logger);
                }
            }
        }

        private static bool IsUsableCustomerId(string customerId)
        {
            return !string.IsNullOrWhiteSpace(customerId)
                   && !string.Equals(customerId, "UnknownCustomer", StringComparison.OrdinalIgnoreCase);
        }
    }
}

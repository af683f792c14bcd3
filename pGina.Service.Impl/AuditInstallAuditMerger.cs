/*
 * Combines a disk array and a queue-snapshot array of install audit records into one new array
 * keyed by each record's auditUUID string. Disk records go in first, then queue records overwrite
 * any with the same key. Records without a string UUID are collected separately and appended after
 * all keyed records, and every output record is a deep copy.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace pGina.Service.Impl
{
    /// <summary>
    /// Merges on-disk install audit records with queue snapshot entries for a unified post payload.
    /// </summary>
    public static class AuditInstallAuditMerger
    {
        /// <summary>
        /// Entries with the same non-empty <c>auditUUID</c> are merged; queue snapshot wins on key conflicts.
        /// Entries without a UUID follow the merged entries, disk entries first.
        /// </summary>
        public static JArray MergePreferQueue(JArray fromDisk, JArray fromQueue)
        {
            // Keys compare ignoring case, so "ABC" and "abc" count as one record.
            var merged = new Dictionary<string, JToken>(System.StringComparer.OrdinalIgnoreCase);
            var noUuidTail = new List<JToken>();

            if (fromDisk != null)
            {
                foreach (JToken token in fromDisk)
                {
                    AddDisk(merged, noUuidTail, token);
                }
            }

            if (fromQueue != null)
            {
                foreach (JToken token in fromQueue)
                {
                    AddQueue(merged, noUuidTail, token);
                }
            }

            var output = new JArray();
            foreach (JToken token in merged.Values)
            {
                output.Add(token);
            }

            foreach (JToken token in noUuidTail)
            {
                output.Add(token);
            }

            return output;
        }

        private static void AddDisk(Dictionary<string, JToken> merged, List<JToken> noUuidTail, JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                return;
            }

            string uuid = TryGetAuditUuid(token);
            if (string.IsNullOrWhiteSpace(uuid))
            {
                noUuidTail.Add(Clone(token));
                return;
            }

            // Within the disk array the first record for a UUID is kept and later duplicates are
            // dropped.
            if (!merged.ContainsKey(uuid))
            {
                merged[uuid] = Clone(token);
            }
        }

        private static void AddQueue(Dictionary<string, JToken> merged, List<JToken> noUuidTail, JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                return;
            }

            string uuid = TryGetAuditUuid(token);
            if (string.IsNullOrWhiteSpace(uuid))
            {
                noUuidTail.Add(Clone(token));
                return;
            }

            // Within the queue array the last record for a UUID wins, and it replaces the whole
            // disk record, so fields present only on disk are lost.
            merged[uuid] = Clone(token);
        }

        private static JToken Clone(JToken token)
        {
            return token.DeepClone();
        }

        private static string TryGetAuditUuid(JToken token)
        {
            JObject obj = token as JObject;
            if (obj != null)
            {
                JToken u = obj["auditUUID"];
                // Only a string value counts. A numeric or missing auditUUID sends the record to
                // the tail, and the property name must match exactly, including case.
                if (u != null && u.Type == JTokenType.String)
                {
                    return (string)u;
                }
            }

            return null;
        }
    }
}

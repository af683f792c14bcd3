/*
 * Reads JSON text returned by the audit backend with Json.NET and turns it into a yes/no verdict,
 * a set of log lines, or a list of rejected audit identifiers. Each of the three methods parses
 * the string on its own, so a caller can use any of them in any order on the same response. None
 * of them lets malformed JSON escape as an exception: each logs through the shared logger and
 * falls back to false, to no output, or to an empty or partly filled result.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;

namespace pGina.Service.Impl
{
    public class AuditResponseParser
    {
        private readonly ILog m_logger;

        public AuditResponseParser(ILog logger)
        {
            // A null logger is rejected here so that none of the methods needs to check it before
            // logging.
            m_logger = logger ?? throw new ArgumentNullException("logger");
        }

        /// <summary>
        /// Checks the names in the order given and returns the first one present with an exact name
        /// and a JSON boolean value. For example, with names "success" and "status", the body
        /// {"success":"yes","status":true} skips the string and returns true. A missing name, a
        /// non-boolean value or unparsable text all give false, so false means both "reported
        /// failure" and "could not tell".
        /// </summary>
        public bool ParseBooleanResponse(string response, params string[] propertyNames)
        {
            // Null or blank input returns false without logging anything.
            if (string.IsNullOrWhiteSpace(response))
            {
                return false;
            }

            try
            {
                // JObject.Parse needs a top-level object; an array or a scalar throws a
                // JsonReaderException, which the catch below handles.
                var token = JObject.Parse(response);
                foreach (var name in propertyNames)
                {
                    if (token.TryGetValue(name, out var value) && value.Type == JTokenType.Boolean)
                    {
                        return value.Value<bool>();
                    }
                }
            }
            catch (JsonException ex)
            {
                m_logger.WarnFormat("Unable to parse JSON response: {0}", ex);
            }

            return false;
        }

        /// <summary>
        /// Output goes only to the log. It reports "message", then "logIds" inside "data", and
        /// writes a debug line when either section is missing.
        /// </summary>
        public void LogDetailedResponse(string response, string description)
        {
            if (string.IsNullOrWhiteSpace(response))
            {
                return;
            }

            try
            {
                var responseObj = JObject.Parse(response);
                
                var message = responseObj["message"];
                if (message != null)
                {
                    m_logger.InfoFormat("Response message: {0}", message.ToString());
                }
                
                var data = responseObj["data"];
                if (data != null)
                {
                    var logIds = data["logIds"];
                    if (logIds != null)
                    {
                        // A logIds value that is not an array, or is an empty array, gets the "no
                        // logIds" line. string.Join uses each element's text, so [101,102] is
                        // logged as "101, 102".
                        if (logIds is JArray array && array.Count > 0)
                        {
                            m_logger.InfoFormat("{0} audit sent successfully. LogIds ({1}): {2}", 
                                description, array.Count, string.Join(", ", array));
                        }
                        else
                        {
                            m_logger.InfoFormat("{0} audit sent successfully (no logIds in response)", description);
                        }
                    }
                    else
                    {
                        m_logger.DebugFormat("Response data section exists but no logIds found");
                    }
                }
                else
                {
                    m_logger.DebugFormat("Response does not contain 'data' section");
                }
            }
            catch (Exception ex)
            {
                // Every exception is caught here, including the one thrown when "data" is not an
                // object and is indexed by name.
                m_logger.WarnFormat("Could not parse {0} audit response for detailed logging: {1}", description, ex.Message);
                m_logger.DebugFormat("Response that failed to parse: {0}", response);
            }
        }

        /// <summary>
        /// Fills the result only when "success" is the JSON boolean false. Otherwise the result
        /// stays empty, even if the body lists defects. For
        /// {"success":false,"data":{"defectedAuditUUIDList":["a","",5],"defectDetails":{"a":"bad"}}},
        /// DefectedUuids becomes ["a"] and DefectDetails becomes {"a":"bad"}.
        /// </summary>
        public DefectedAuditsResult ParseDefectedAudits(string response)
        {
            var result = new DefectedAuditsResult();

            if (string.IsNullOrWhiteSpace(response))
            {
                return result;
            }

            try
            {
                var responseObj = JObject.Parse(response);
                
                var success = responseObj["success"];
                if (success != null && success.Type == JTokenType.Boolean && !success.Value<bool>())
                {
                    var data = responseObj["data"];
                    if (data != null && data.Type == JTokenType.Object)
                    {
                        var dataObj = (JObject)data;
                        
                        var defectedUuids = dataObj["defectedAuditUUIDList"];
                        if (defectedUuids != null && defectedUuids.Type == JTokenType.Array)
                        {
                            foreach (var uuid in (JArray)defectedUuids)
                            {
                                // Entries that are not strings, and blank strings, are dropped
                                // from the list.
                                if (uuid.Type == JTokenType.String)
                                {
                                    var uuidStr = uuid.Value<string>();
                                    if (!string.IsNullOrWhiteSpace(uuidStr))
                                    {
                                        result.DefectedUuids.Add(uuidStr);
                                    }
                                }
                            }
                        }
                        
                        var defectDetails = dataObj["defectDetails"];
                        if (defectDetails != null && defectDetails.Type == JTokenType.Object)
                        {
                            // Detail keys are not checked against the UUID list, so a detail can
                            // exist for a UUID that is not in the list, and the reverse.
                            foreach (var prop in ((JObject)defectDetails).Properties())
                            {
                                var auditUuid = prop.Name;
                                // A string value is stored as its text; any other value is stored
                                // as its JSON text.
                                var errorDetail = prop.Value?.ToString() ?? "Unknown error";
                                result.DefectDetails[auditUuid] = errorDetail;
                            }
                        }
                    }
                }
            }
            catch (JsonException ex)
            {
                m_logger.WarnFormat("Unable to parse defected audits from JSON response: {0}", ex);
            }
            catch (Exception ex)
            {
                // Items are added as they are read, so the returned result can be partly filled
                // when an exception interrupts the loops.
                m_logger.WarnFormat("Error parsing defected audits: {0}", ex.Message);
            }

            return result;
        }
    }

    public class DefectedAuditsResult
    {
        /// <summary>
        /// Only the UUID list decides this; a result with details but no UUIDs reports false.
        /// </summary>
        public bool HasDefectedAudits => DefectedUuids.Count > 0;
        public List<string> DefectedUuids { get; set; } = new List<string>();
        public Dictionary<string, string> DefectDetails { get; set; } = new Dictionary<string, string>();
    }
}

/*
 * Posts a batch of audit records to a URL given by the caller, wrapped in a single {"data":[...]}
 * envelope and sent through WebClient, and reports whether the backend accepted them. Each send
 * builds a fresh client with headers from AuditHeaderHelper, then uses AuditResponseParser to read
 * the body's "success" or "status" boolean. When the backend rejects the batch, the defected audit
 * UUIDs are parsed, logged and returned through the out parameter. This covers a rejection in a
 * normal response body and one in the body of an HTTP error. Exceptions are logged and turned into
 * a false return instead of being rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using log4net;

namespace pGina.Service.Impl
{
    /// <summary>
    /// Handles sending audit payloads to the backend API.
    /// </summary>
    public class AuditSender
    {
        private readonly ILog m_logger;
        private readonly AuditResponseParser m_responseParser;
        private readonly Func<string> m_getCustomerKey;
        private readonly Func<string> m_getHost;
        /// <summary>
        /// Built in the constructor from the same customer key delegate and the API key delegate,
        /// then reused for every send.
        /// </summary>
        private readonly AuditHeaderHelper m_headerHelper;

        public AuditSender(
            ILog logger,
            Func<string> getCustomerKey,
            Func<string> getHost,
            Func<string> getApiKey)
        {
            m_logger = logger ?? throw new ArgumentNullException("logger");
            m_getCustomerKey = getCustomerKey ?? throw new ArgumentNullException("getCustomerKey");
            m_getHost = getHost ?? throw new ArgumentNullException("getHost");
            m_responseParser = new AuditResponseParser(logger);
            m_headerHelper = new AuditHeaderHelper(logger, getCustomerKey, getApiKey);
        }

        /// <summary>
        /// Sends audit envelope to the specified endpoint.
        /// </summary>
        /// <param name="payloadArray">Array of audit records to send</param>
        /// <param name="endpointUrl">Full URL to send audits to</param>
        /// <param name="description">Description for logging (e.g., "install", "config")</param>
        /// <returns>True if send was successful, false otherwise</returns>
        public bool SendAuditEnvelope(JArray payloadArray, string endpointUrl, string description)
        {
            DefectedAuditsResult defectedAudits;
            // Convenience overload for callers that only need the verdict; the defect details are
            // thrown away.
            return SendAuditEnvelope(payloadArray, endpointUrl, description, out defectedAudits);
        }

        /// <summary>
        /// Sends audit envelope to the specified endpoint and returns defected audit information.
        /// </summary>
        /// <param name="payloadArray">Array of audit records to send</param>
        /// <param name="endpointUrl">Full URL to send audits to</param>
        /// <param name="description">Description for logging (e.g., "install", "config")</param>
        /// <param name="defectedAudits">Output parameter containing any defected audits from the response</param>
        /// <returns>True if send was successful, false otherwise</returns>
        public bool SendAuditEnvelope(JArray payloadArray, string endpointUrl, string description, out DefectedAuditsResult defectedAudits)
        {
            // Starts as an empty result so that callers always get a non-null value, including on
            // the early returns and on exception paths that never reach a parse.
            defectedAudits = new DefectedAuditsResult();
            
            if (payloadArray == null || payloadArray.Count == 0)
            {
                // An empty or null batch counts as success, and no request is made.
                return true; // Nothing to send
            }

            if (string.IsNullOrWhiteSpace(endpointUrl))
            {
                m_logger.ErrorFormat("Cannot send {0} audit: endpoint URL is null or empty", description);
                return false;
            }

            try
            {
                // A new client is created for each call and disposed at the end, so headers are
                // regenerated every time.
                using (var client = CreateWebClient())
                {
                    var json = CreateInstallationEnvelopeFromRecords(payloadArray).ToString(Formatting.None);
                    
                    // Log request details
                    m_logger.InfoFormat("=== Sending {0} audit to: {1} ===", description, endpointUrl);
                    m_logger.DebugFormat("Request payload count: {0} records", payloadArray.Count);
                    m_logger.DebugFormat("Request body length: {0} characters", json.Length);
                    
                    // An HTTP error status makes UploadString throw a WebException, which is
                    // handled below. Only successful responses reach the code after this call.
                    var response = client.UploadString(endpointUrl, "POST", json);
                    
                    if (string.IsNullOrWhiteSpace(response))
                    {
                        m_logger.WarnFormat("{0} audit endpoint returned null or empty response", description);
                        // An empty body is treated as failure even when the status code was a
                        // success.
                        return false;
                    }

                    // Log response details
                    m_logger.InfoFormat("=== {0} audit response received ===", description);
                    m_logger.InfoFormat("Response length: {0} characters", response.Length);
                    m_logger.DebugFormat("Raw response: {0}", response);

                    // "success" is checked before "status". So {"status":true} succeeds,
                    // {"success":false,"status":true} fails, and {"status":"ok"} fails because the
                    // value is not a boolean.
                    if (!m_responseParser.ParseBooleanResponse(response, "success", "status"))
                    {
                        m_logger.WarnFormat("{0} audit endpoint indicated failure.", description);
                        m_logger.WarnFormat("Response content: {0}", response);
                        // The UUID list is filled only when "success" is literally false. A
                        // failure signalled only by "status":false, or by a missing flag, leaves
                        // the out result empty.
                        defectedAudits = m_responseParser.ParseDefectedAudits(response);
                        if (defectedAudits.HasDefectedAudits)
                        {
                            m_logger.WarnFormat("Found {0} defected audit(s) in response", defectedAudits.DefectedUuids.Count);
                            foreach (var uuid in defectedAudits.DefectedUuids)
                            {
                                // Falls back to a generic text when a UUID has no entry in
                                // defectDetails.
                                var error = defectedAudits.DefectDetails.TryGetValue(uuid, out var detail) ? detail : "Unknown error";
                                m_logger.WarnFormat("  Defected audit UUID: {0}, Error: {1}", uuid, error);
                            }
                        }
                        return false;
                    }

                    m_logger.InfoFormat("{0} audit endpoint returned success", description);
                    // Only for logging; it does not change the true return.
                    m_responseParser.LogDetailedResponse(response, description);
                    return true;
                }
            }
            catch (WebException webEx)
            {
                // A WebException covers both HTTP error statuses and failures where no response
                // arrived; in the second case Response is null and no body is read.
                m_logger.WarnFormat("Failed to send {0} audit batch: {1}", description, webEx.Message);
                if (webEx.Response != null)
                {
                    try
                    {
                        using (var stream = webEx.Response.GetResponseStream())
                        {
                            if (stream != null)
                            {
                                using (var reader = new StreamReader(stream))
                                {
                                    var responseBody = reader.ReadToEnd();
                                    m_logger.DebugFormat("Error response body: {0}", responseBody);
                                    // An error body is parsed with the same rules, so defects are
                                    // found only when it carries "success":false.
                                    defectedAudits = m_responseParser.ParseDefectedAudits(responseBody);
                                    if (defectedAudits.HasDefectedAudits)
                                    {
                                        m_logger.WarnFormat("Found {0} defected audit(s) in error response", defectedAudits.DefectedUuids.Count);
                                        foreach (var uuid in defectedAudits.DefectedUuids)
                                        {
                                            var error = defectedAudits.DefectDetails.TryGetValue(uuid, out var detail) ? detail : "Unknown error";
                                            m_logger.WarnFormat("  Defected audit UUID: {0}, Error: {1}", uuid, error);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception readEx)
                    {
                        // A failure while reading the body is logged only; defectedAudits may stay
                        // empty, and the result is still false.
                        m_logger.WarnFormat("Failed to read error response body: {0}", readEx.Message);
                    }
                }
                // The result is false after any WebException, even when defects were parsed from
                // the body.
                return false;
            }
            catch (Exception ex)
            {
                // Catches any other failure inside the try, such as an exception from header
                // generation or from building the envelope.
                m_logger.WarnFormat("Failed to send {0} audit batch: {1}", description, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The caller owns the returned client and must dispose it.
        /// </summary>
        private WebClient CreateWebClient()
        {
            var client = new WebClient();
            client.Headers.Add(HttpRequestHeader.ContentType, "application/json");

            // Add authentication headers
            var headers = m_headerHelper.GenerateAuditHeaders();
            foreach (var header in headers)
            {
                client.Headers.Add(header.Key, header.Value);
                // The Authorization value is logged as its first 16 characters plus "...", while
                // other headers are logged in full. A 40-character value logs 16 characters, and a
                // 10-character value logs all 10 followed by "...".
                m_logger.DebugFormat("Added header: {0} = {1}", header.Key, 
                    header.Key == "Authorization" ? header.Value.Substring(0, Math.Min(16, header.Value.Length)) + "..." : header.Value);
            }

            if (headers.Count == 0)
            {
                // The request is still sent without these headers.
                m_logger.WarnFormat("No audit headers generated, sending request without Customer-Key, Timestamp, or Authorization headers");
            }

            return client;
        }

        /// <summary>
        /// Collects the records in input order under a single "data" key. The caller serializes the
        /// result without indentation, giving {"data":[{...},{...}]}.
        /// </summary>
        private JObject CreateInstallationEnvelopeFromRecords(IEnumerable<JToken> records)
        {
            var data = new JArray();
            foreach (var record in records)
            {
                data.Add(record);
            }

            return new JObject
            {
                ["data"] = data
            };
        }
    }
}

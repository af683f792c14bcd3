/*
 * Plain data classes that Newtonsoft.Json maps to and from a JSON document made of an envelope
 * whose "data" array holds audit records. Each record carries an identifier and four optional
 * sections: audit (event, status, actor and target), install, config and device. Each of the last
 * three can carry an offline block. Every property is bound to its JSON key by a JsonProperty
 * attribute, so renaming a C# property does not change the wire format. The JObject properties
 * hold nested JSON of any shape as a parsed tree, so their contents are not checked against any
 * type here.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace pGina.Service.Impl
{
    public class InstallationAuditEnvelope
    {
        /// <summary>
        /// A new envelope starts with an empty list, so callers can add records without a null
        /// check. Deserializing JSON that lacks a "data" key also leaves this empty list in place.
        /// </summary>
        [JsonProperty("data")]
        public List<InstallationAuditRecord> Data { get; set; } = new List<InstallationAuditRecord>();
    }

    public class InstallationAuditRecord
    {
        /// <summary>
        /// The JSON key spells "UUID" in capitals, while the property does not; the attribute is
        /// what keeps the key exact.
        /// </summary>
        [JsonProperty("auditUUID")]
        public string AuditUuid { get; set; }
        [JsonProperty("audit")]
        public AuditSection Audit { get; set; }
        [JsonProperty("install")]
        public InstallSection Install { get; set; }
        [JsonProperty("config")]
        public ConfigSection Config { get; set; }
        [JsonProperty("device")]
        public DeviceSection Device { get; set; }
    }

    /// <summary>
    /// The actor and the target are separate types with the same four fields, and each has its own
    /// customerId alongside the section-level one.
    /// </summary>
    public class AuditSection
    {
        [JsonProperty("customerId")]
        public string CustomerId { get; set; }
        [JsonProperty("eventType")]
        public string EventType { get; set; }
        [JsonProperty("eventDescription")]
        public string EventDescription { get; set; }
        [JsonProperty("status")]
        public string Status { get; set; }
        [JsonProperty("reason")]
        public string Reason { get; set; }
        [JsonProperty("displayMessage")]
        public string DisplayMessage { get; set; }
        [JsonProperty("clientIp")]
        public string ClientIp { get; set; }
        /// <summary>
        /// Actor and Target stay null when the JSON omits them, so readers of a deserialized record
        /// must check before using their fields.
        /// </summary>
        [JsonProperty("actor")]
        public AuditActor Actor { get; set; }
        [JsonProperty("target")]
        public AuditTarget Target { get; set; }
    }

    public class AuditActor
    {
        [JsonProperty("identifier")]
        public string Identifier { get; set; }
        [JsonProperty("type")]
        public string Type { get; set; }
        [JsonProperty("displayName")]
        public string DisplayName { get; set; }
        [JsonProperty("customerId")]
        public string CustomerId { get; set; }
    }

    public class AuditTarget
    {
        [JsonProperty("identifier")]
        public string Identifier { get; set; }
        [JsonProperty("type")]
        public string Type { get; set; }
        [JsonProperty("displayName")]
        public string DisplayName { get; set; }
        [JsonProperty("customerId")]
        public string CustomerId { get; set; }
    }

    /// <summary>
    /// ConfiguredStatus is a plain bool, so a missing "configuredStatus" key deserializes as false
    /// and cannot be told apart from an explicit false.
    /// </summary>
    public class InstallSection
    {
        [JsonProperty("offline")]
        public OfflineInfo Offline { get; set; }
        [JsonProperty("deviceId")]
        public string DeviceId { get; set; }
        [JsonProperty("version")]
        public string Version { get; set; }
        [JsonProperty("installDttm")]
        public string InstallDttm { get; set; }
        [JsonProperty("installationStatus")]
        public string InstallationStatus { get; set; }
        [JsonProperty("configuredStatus")]
        public bool ConfiguredStatus { get; set; }
        /// <summary>
        /// AgentDetails and AgentDetailsDelta keep whatever JSON object arrives, and Newtonsoft
        /// writes them back out unchanged.
        /// </summary>
        [JsonProperty("agentDetails")]
        public JObject AgentDetails { get; set; }
        [JsonProperty("agentDetailsDelta")]
        public JObject AgentDetailsDelta { get; set; }
    }

    public class ConfigSection
    {
        [JsonProperty("offline")]
        public OfflineInfo Offline { get; set; }
        [JsonProperty("deviceId")]
        public string DeviceId { get; set; }
        /// <summary>
        /// Here Version is written under "agentVersion", unlike InstallSection, where Version maps
        /// to "version".
        /// </summary>
        [JsonProperty("agentVersion")]
        public string Version { get; set; }
        /// <summary>
        /// A non-nullable bool, so an absent key reads as false.
        /// </summary>
        [JsonProperty("forceMfaEnabled")]
        public bool ForceMfaEnabled { get; set; }
        [JsonProperty("lastConfigUpdate")]
        public string LastConfigUpdate { get; set; }
        [JsonProperty("configurationDetails")]
        public JObject ConfigurationDetails { get; set; }
        [JsonProperty("configurationDetailsDelta")]
        public JObject ConfigurationDetailsDelta { get; set; }
    }

    public class DeviceSection
    {
        [JsonProperty("offline")]
        public OfflineInfo Offline { get; set; }
        [JsonProperty("deviceId")]
        public string DeviceId { get; set; }
        [JsonProperty("macAddress")]
        public string MacAddress { get; set; }
        [JsonProperty("deviceName")]
        public string DeviceName { get; set; }
        [JsonProperty("osName")]
        public string OsName { get; set; }
        [JsonProperty("osVersion")]
        public string OsVersion { get; set; }
        [JsonProperty("ipAddress")]
        public string IpAddress { get; set; }
        [JsonProperty("domain")]
        public string Domain { get; set; }
        [JsonProperty("deviceDetails")]
        public JObject DeviceDetails { get; set; }
        /// <summary>
        /// This delta is typed as a string, unlike DeviceDetails and the other sections' delta
        /// fields, so its JSON value is handled as text rather than as a JObject.
        /// </summary>
        [JsonProperty("deviceDetailsDelta")]
        public string DeviceDetailsDelta { get; set; }
    }

    /// <summary>
    /// OfflineMode is a plain bool that defaults to false. QueuedTimestamp and RetryCount are
    /// nullable, so they stay null unless the JSON supplies them.
    /// </summary>
    public class OfflineInfo
    {
        [JsonProperty("offlineMode")]
        public bool OfflineMode { get; set; }
        [JsonProperty("queuedTimestamp")]
        public long? QueuedTimestamp { get; set; }
        [JsonProperty("retryCount")]
        public int? RetryCount { get; set; }
    }
}

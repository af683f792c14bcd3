/*
 * Builds the JSON bodies of audit events: configuration-update payloads are put together directly
 * as JObjects, while install, upgrade and uninstall payloads are first built as typed records and
 * then converted with JObject.FromObject. Both paths read fresh data on each call from the
 * injected device-info, configuration and device-ID collectors and from the three delegates, so
 * nothing is cached between builds. Each payload gets a new random auditUUID plus audit, config
 * and device sections, and installation payloads add an install section. GetAuditMetadata turns
 * the status string into the event labels shared by the audit and install sections.
 */
using System;
using log4net;
using System.ServiceProcess;
using Newtonsoft.Json.Linq;
using Microsoft.Win32;

namespace pGina.Service.Impl
{
    /// <summary>
    /// Handles building audit and installation payloads for the pGina service.
    /// Responsible for constructing JSON payloads for installation and configuration audit events.
    /// </summary>
    public class AuditPayloadBuilder
    {
        private readonly ILog m_logger;
        private readonly DeviceInfoCollector m_deviceInfoCollector;
        private readonly ConfigurationCollector m_configurationCollector;
        private readonly DeviceIdBuilder m_deviceIdBuilder;
        /// <summary>
        /// The three delegates are invoked on every build rather than once here, so a customer ID,
        /// MFA setting or version that changes after construction shows up in the next payload.
        /// </summary>
        private readonly Func<string> m_getCustomerId;
        private readonly Func<bool> m_getForceMfaSetting;
        private readonly Func<string> m_getAgentVersion;

        public AuditPayloadBuilder(ILog logger, 
            DeviceInfoCollector deviceInfoCollector,
            ConfigurationCollector configurationCollector,
            DeviceIdBuilder deviceIdBuilder,
            Func<string> getCustomerId,
            Func<bool> getForceMfaSetting,
            Func<string> getAgentVersion)
        {
            // Every dependency is rejected when null, which is why the build methods dereference
            // the collectors and invoke the delegates without further checks.
            m_logger = logger ?? throw new ArgumentNullException(nameof(logger));
            m_deviceInfoCollector = deviceInfoCollector ?? throw new ArgumentNullException(nameof(deviceInfoCollector));
            m_configurationCollector = configurationCollector ?? throw new ArgumentNullException(nameof(configurationCollector));
            m_deviceIdBuilder = deviceIdBuilder ?? throw new ArgumentNullException(nameof(deviceIdBuilder));
            m_getCustomerId = getCustomerId ?? throw new ArgumentNullException(nameof(getCustomerId));
            m_getForceMfaSetting = getForceMfaSetting ?? throw new ArgumentNullException(nameof(getForceMfaSetting));
            m_getAgentVersion = getAgentVersion ?? throw new ArgumentNullException(nameof(getAgentVersion));
        }

        /// <summary>
        /// Build installation audit payload as JObject (for backward compatibility during transition).
        /// </summary>
        public JObject BuildInstallationAuditPayload()
        {
            // "COMPLETED" matches no case in GetAuditMetadata, so it falls to the default branch
            // and yields an INSTALLATION_SUCCESS event with status INSTALLED.
            return BuildInstallationAuditPayload("COMPLETED");
        }

        /// <summary>
        /// Build installation audit payload as JObject (for backward compatibility during transition).
        /// </summary>
        public JObject BuildInstallationAuditPayload(string installationStatus)
        {
            // The typed record is serialized through Json.NET so callers receive the same JObject
            // type that BuildConfigurationAuditPayload returns.
            return JObject.FromObject(CreateInstallationAuditRecord(installationStatus));
        }

        /// <summary>
        /// Build configuration audit payload as JObject.
        /// </summary>
        public JObject BuildConfigurationAuditPayload()
        {
            // The ISO string is reused as the audit time and as lastConfigUpdate, while the
            // separate Unix-millisecond value feeds both offline blocks; the two come from
            // separate clock reads and can differ by a few milliseconds.
            string timestamp = DateTime.UtcNow.ToString("o"); // ISO 8601 format
            long queuedTimestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            string customerId = m_getCustomerId();
            string deviceId = m_deviceIdBuilder.BuildDeterministicDeviceId();
            // Only the IP gets the "Unknown" fallback here; a null MAC is turned into an empty
            // string later in CreateDeviceSection.
            string ipAddress = m_deviceInfoCollector.GetPrimaryIPv4Address() ?? "Unknown";
            string deviceName = Environment.MachineName;
            string macAddress = m_deviceInfoCollector.GetPrimaryMacAddress();
            string domainName = m_deviceInfoCollector.GetMachineDomainName();
            bool forceMfaEnabled = m_getForceMfaSetting();

            // A null result is replaced with an empty object, so configurationDetails is always a
            // JSON object rather than null.
            JObject configurationDetails = m_configurationCollector.GetConfigurationDetails() ?? new JObject();
            // Config and device each get their own offline object, both built from the same queued
            // timestamp.
            JObject configOffline = JObject.FromObject(CreateDefaultOfflineInfo(queuedTimestamp));
            JObject deviceOffline = JObject.FromObject(CreateDefaultOfflineInfo(queuedTimestamp));
            JObject deviceDetails = m_deviceInfoCollector.GetDeviceDetails();
            string agentVersion = m_getAgentVersion();

            // Passing "CONFIG_UPDATE" is what makes CreateAuditSection choose the reason
            // "CONFIG_CHANGE".
            JObject audit = CreateAuditSection(
                customerId: customerId,
                eventType: "CONFIG_UPDATE",
                eventDescription: "Configuration updated",
                ipAddress: ipAddress,
                timestamp: timestamp,
                deviceName: deviceName);

            JObject config = CreateConfigSection(
                deviceId: deviceId,
                forceMfaEnabled: forceMfaEnabled,
                timestamp: timestamp,
                configurationDetails: configurationDetails,
                configOffline: configOffline,
                agentVersion: agentVersion);

            JObject device = CreateDeviceSection(
                deviceId: deviceId,
                macAddress: macAddress,
                deviceName: deviceName,
                ipAddress: ipAddress,
                domainName: domainName,
                deviceDetails: deviceDetails,
                deviceOffline: deviceOffline);

            // A new GUID per call gives each payload a distinct auditUUID;
            // AuditQueueManager.RemoveDefectedAudits matches queued and file entries by this
            // top-level key.
            return new JObject
            {
                ["auditUUID"] = Guid.NewGuid().ToString(),
                ["audit"] = audit,
                ["config"] = config,
                ["device"] = device
            };
        }

        /// <summary>
        /// Gathers the same inputs as the configuration payload, then assembles four sections that
        /// share one deviceId, timestamp and queuedTimestamp so they describe the same moment and
        /// device.
        /// </summary>
        private InstallationAuditRecord CreateInstallationAuditRecord(string installationStatus)
        {
            string timestamp = DateTime.UtcNow.ToString("o"); // ISO 8601 format
            long queuedTimestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            string customerId = m_getCustomerId();
            string deviceId = m_deviceIdBuilder.BuildDeterministicDeviceId();
            string ipAddress = m_deviceInfoCollector.GetPrimaryIPv4Address() ?? "Unknown";
            string deviceName = Environment.MachineName;
            string macAddress = m_deviceInfoCollector.GetPrimaryMacAddress();
            bool forceMfaEnabled = m_getForceMfaSetting();
            string agentVersion = m_getAgentVersion();
            string domainName = m_deviceInfoCollector.GetMachineDomainName();
            
            // Get latest configuration details
            JObject configurationDetails = m_configurationCollector.GetConfigurationDetails() ?? new JObject();
            
            // For uninstall, updates pginaServiceStatus to STOPPED
            if (string.Equals(installationStatus, "UNINSTALLED", StringComparison.OrdinalIgnoreCase))
            {
                // The status match ignores case, so "uninstalled" also triggers it. The whole
                // pginaServiceStatus entry is replaced with a new object whose description and
                // label are looked up again from the collector, so any other keys the old entry
                // had are dropped.
                configurationDetails["pginaServiceStatus"] = new JObject
                {
                    ["description"] = m_configurationCollector.GetConfigurationDescription("pginaServiceStatus"),
                    ["label"] = m_configurationCollector.GetConfigurationLabel("pginaServiceStatus"),
                    ["value"] = "STOPPED"
                };
            }

            // The metadata is resolved once and handed to both the audit and install sections, so
            // the event type and normalized installation status always agree.
            AuditMetadata metadata = GetAuditMetadata(installationStatus);

            return new InstallationAuditRecord
            {
                AuditUuid = Guid.NewGuid().ToString(),
                Audit = CreateAuditSectionRecord(
                    customerId: customerId,
                    metadata: metadata,
                    ipAddress: ipAddress,
                    timestamp: timestamp,
                    deviceName: deviceName),
                Install = CreateInstallSectionRecord(
                    deviceId: deviceId,
                    agentVersion: agentVersion,
                    timestamp: timestamp,
                    metadata: metadata,
                    queuedTimestamp: queuedTimestamp),
                Config = CreateConfigSectionRecord(
                    deviceId: deviceId,
                    forceMfaEnabled: forceMfaEnabled,
                    timestamp: timestamp,
                    configurationDetails: configurationDetails,
                    agentVersion: agentVersion,
                    queuedTimestamp: queuedTimestamp),
                Device = CreateDeviceSectionRecord(
                    deviceId: deviceId,
                    macAddress: macAddress,
                    deviceName: deviceName,
                    ipAddress: ipAddress,
                    domainName: domainName,
                    queuedTimestamp: queuedTimestamp)
            };
        }

        /// <summary>
        /// Status is always "SUCCESS" and the actor is a fixed admin identity. The reason is chosen
        /// by exact comparison: only "CONFIG_UPDATE" gives "CONFIG_CHANGE", and any other event
        /// type gives "Fresh installation". The target is the device, identified by its machine
        /// name.
        /// </summary>
        private JObject CreateAuditSection(
            string customerId,
            string eventType,
            string eventDescription,
            string ipAddress,
            string timestamp,
            string deviceName)
        {
            return new JObject
            {
                ["customerId"] = customerId,
                ["eventType"] = eventType,
                ["eventDescription"] = eventDescription,
                ["status"] = "SUCCESS",
                ["reason"] = eventType == "CONFIG_UPDATE" ? "CONFIG_CHANGE" : "Fresh installation",
                ["displayMessage"] = eventDescription,
                ["clientIp"] = ipAddress,
                ["actor"] = new JObject
                {
                    ["identifier"] = "admin",
                    ["type"] = "ADMIN",
                    ["displayName"] = "System Admin",
                    ["customerId"] = customerId
                },
                ["target"] = new JObject
                {
                    ["identifier"] = deviceName,
                    ["type"] = "DEVICE",
                    ["displayName"] = deviceName,
                    ["customerId"] = customerId
                }
            };
        }

        /// <summary>
        /// Unlike CreateAuditSection, status, reason and messages come from the metadata, so an
        /// uninstall reads "Agent removed" instead of a fixed reason.
        /// </summary>
        private AuditSection CreateAuditSectionRecord(
            string customerId,
            AuditMetadata metadata,
            string ipAddress,
            string timestamp,
            string deviceName)
        {
            return new AuditSection
            {
                CustomerId = customerId,
                EventType = metadata.EventType,
                EventDescription = metadata.EventDescription,
                Status = metadata.AuditStatus,
                Reason = metadata.Reason,
                DisplayMessage = metadata.DisplayMessage,
                ClientIp = ipAddress,
                Actor = new AuditActor
                {
                    Identifier = "admin",
                    Type = "ADMIN",
                    DisplayName = "System Admin",
                    CustomerId = customerId
                },
                Target = new AuditTarget
                {
                    Identifier = deviceName,
                    Type = "DEVICE",
                    DisplayName = deviceName,
                    CustomerId = customerId
                }
            };
        }

        /// <summary>
        /// A null agent version becomes an empty string, and configurationDetailsDelta is written
        /// as an explicit JSON null so the key is present.
        /// </summary>
        private JObject CreateConfigSection(
            string deviceId,
            bool forceMfaEnabled,
            string timestamp,
            JObject configurationDetails,
            JObject configOffline,
            string agentVersion)
        {
            return new JObject
            {
                ["offline"] = configOffline,
                ["deviceId"] = deviceId,
                ["agentVersion"] = agentVersion ?? string.Empty,
                ["forceMfaEnabled"] = forceMfaEnabled,
                ["lastConfigUpdate"] = timestamp,
                ["configurationDetails"] = configurationDetails,
                ["configurationDetailsDelta"] = JValue.CreateNull()
            };
        }

        /// <summary>
        /// This variant creates its own offline info from queuedTimestamp and guards against null
        /// configuration details a second time, because the record is not built from pre-made
        /// JObjects.
        /// </summary>
        private ConfigSection CreateConfigSectionRecord(
            string deviceId,
            bool forceMfaEnabled,
            string timestamp,
            JObject configurationDetails,
            string agentVersion,
            long queuedTimestamp)
        {
            return new ConfigSection
            {
                Offline = CreateDefaultOfflineInfo(queuedTimestamp),
                DeviceId = deviceId,
                Version = agentVersion ?? string.Empty,
                ForceMfaEnabled = forceMfaEnabled,
                LastConfigUpdate = timestamp,
                ConfigurationDetails = configurationDetails ?? new JObject(),
                ConfigurationDetailsDelta = null
            };
        }

        /// <summary>
        /// OS name and version are read from the collector on each call instead of being passed in;
        /// the delta key is always written as JSON null.
        /// </summary>
        private JObject CreateDeviceSection(
            string deviceId,
            string macAddress,
            string deviceName,
            string ipAddress,
            string domainName,
            JObject deviceDetails,
            JObject deviceOffline)
        {
            return new JObject
            {
                ["offline"] = deviceOffline,
                ["deviceId"] = deviceId,
                ["macAddress"] = macAddress ?? string.Empty,
                ["deviceName"] = deviceName,
                ["osName"] = m_deviceInfoCollector.GetOSVersionString(),
                ["osVersion"] = m_deviceInfoCollector.GetOSVersion(),
                ["ipAddress"] = ipAddress,
                ["domain"] = domainName,
                ["deviceDetails"] = deviceDetails,
                ["deviceDetailsDelta"] = JValue.CreateNull()
            };
        }

        /// <summary>
        /// Device details are fetched here rather than passed in, so this is the only place the
        /// installation path queries them.
        /// </summary>
        private DeviceSection CreateDeviceSectionRecord(
            string deviceId,
            string macAddress,
            string deviceName,
            string ipAddress,
            string domainName,
            long queuedTimestamp)
        {
            return new DeviceSection
            {
                Offline = CreateDefaultOfflineInfo(queuedTimestamp),
                DeviceId = deviceId,
                MacAddress = macAddress ?? string.Empty,
                DeviceName = deviceName,
                OsName = m_deviceInfoCollector.GetOSVersionString(),
                OsVersion = m_deviceInfoCollector.GetOSVersion(),
                IpAddress = ipAddress,
                Domain = domainName,
                DeviceDetails = m_deviceInfoCollector.GetDeviceDetails(),
                DeviceDetailsDelta = null
            };
        }

        /// <summary>
        /// Version receives the agent version as given, while agentDetails.version falls back to an
        /// empty string when it is null. Architecture reflects the bitness of the current process:
        /// a 32-bit process on 64-bit Windows reports "x86".
        /// </summary>
        private InstallSection CreateInstallSectionRecord(
            string deviceId,
            string agentVersion,
            string timestamp,
            AuditMetadata metadata,
            long queuedTimestamp)
        {
            return new InstallSection
            {
                Offline = CreateDefaultOfflineInfo(queuedTimestamp),
                DeviceId = deviceId,
                Version = agentVersion,
                InstallDttm = timestamp,
                InstallationStatus = metadata.NormalizedInstallationStatus,
                ConfiguredStatus = metadata.IsConfigured,
                AgentDetails = new JObject
                {
                    ["version"] = agentVersion ?? string.Empty,
                    ["architecture"] = Environment.Is64BitProcess ? "x64" : "x86"
                },
                AgentDetailsDelta = null
            };
        }

        /// <summary>
        /// Offline mode is always false and the retry count is always null; only the queued
        /// timestamp varies, and it stays null when the argument is omitted.
        /// </summary>
        public OfflineInfo CreateDefaultOfflineInfo(long? queuedTimestamp = null)
        {
            return new OfflineInfo
            {
                OfflineMode = false,
                QueuedTimestamp = queuedTimestamp,
                RetryCount = null
            };
        }

        /// <summary>
        /// Null is treated as an empty string and the status is upper-cased, so matching ignores
        /// case. Any value other than UNINSTALLED or UPGRADED, including "COMPLETED", falls to the
        /// default installation branch.
        /// </summary>
        public AuditMetadata GetAuditMetadata(string installationStatus)
        {
            switch ((installationStatus ?? string.Empty).ToUpperInvariant())
            {
                // Uninstall is the only branch that reports IsConfigured false and keeps
                // UNINSTALLED as its normalized status.
                case "UNINSTALLED":
                    return new AuditMetadata
                    {
                        EventType = "UNINSTALLATION_SUCCESS",
                        EventDescription = "Agent uninstalled",
                        AuditStatus = "SUCCESS",
                        Reason = "Agent removed",
                        DisplayMessage = "Uninstallation completed",
                        NormalizedInstallationStatus = "UNINSTALLED",
                        IsConfigured = false
                    };
                // An upgrade is reported as UPGRADE_SUCCESS, but its normalized installation
                // status is INSTALLED, the same as a fresh install.
                case "UPGRADED":
                    return new AuditMetadata
                    {
                        EventType = "UPGRADE_SUCCESS",
                        EventDescription = "Agent upgraded",
                        AuditStatus = "SUCCESS",
                        Reason = "Agent upgraded",
                        DisplayMessage = "Upgrade completed",
                        NormalizedInstallationStatus = "INSTALLED",
                        IsConfigured = true
                    };
                default:
                    return new AuditMetadata
                    {
                        EventType = "INSTALLATION_SUCCESS",
                        EventDescription = "Agent installed",
                        AuditStatus = "SUCCESS",
                        Reason = "Fresh installation",
                        DisplayMessage = "Installation completed",
                        NormalizedInstallationStatus = "INSTALLED",
                        IsConfigured = true
                    };
            }
        }
    }
}

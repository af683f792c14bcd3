/*
 * Turns each audit entry into a change record against the state seen before it. ComputeDeltas
 * handles one entry at a time. Install entries get agent, configuration and device deltas written
 * into their sections. Other entries get configuration and device deltas only, for the sections
 * they carry. Each category delta combines a fixed list of top-level fields with a key-by-key
 * comparison of a nested details object, after offline (and, for configuration, AppSecret) is
 * removed from both sides. After each entry the caller's state references are replaced by deep
 * copies of that entry's sections, so entries must be passed in order for each delta to compare
 * against its predecessor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace pGina.Service.Impl
{
    /// <summary>
    /// Computes delta between current and previous audit snapshots for installation, configuration, and device details.
    /// </summary>
    public class AuditDeltaComputer
    {
        private readonly log4net.ILog m_logger;
        /// <summary>
        /// Supplies the value lookup and the label text used by ComputeObjectDelta; the constructor
        /// rejects null, so every comparison can rely on it.
        /// </summary>
        private readonly ConfigurationCollector m_configurationCollector;

        /// <summary>
        /// Top-level configuration keys compared one by one in ComputeConfigDelta; any other
        /// top-level key in the config section is never compared, only keys nested in
        /// configurationDetails are.
        /// </summary>
        private static readonly string[] ConfigFields = new[]
        {
            "forceMfaEnabled"
        };

        /// <summary>
        /// Top-level device keys compared in ComputeDeviceDelta; unlike configuration entries,
        /// their delta entries carry only old and new, with no label.
        /// </summary>
        private static readonly string[] DeviceFields = new[]
        {
            "macAddress",
            "deviceName",
            "osName",
            "osVersion",
            "ipAddress",
            "domain"
        };

        public AuditDeltaComputer(log4net.ILog logger, ConfigurationCollector configurationCollector)
        {
            this.m_logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.m_configurationCollector = configurationCollector ?? throw new ArgumentNullException(nameof(configurationCollector));
        }

        /// <summary>
        /// Compute deltas for all details and update the state objects.
        /// </summary>
        public void ComputeDeltas(JObject entry, ref JObject installState, ref JObject configState, ref JObject deviceState, bool isInstallEntry)
        {
            // A null entry leaves all three states untouched, so the next entry is compared
            // against the same baseline.
            if (entry == null)
            {
                return;
            }

            // For install entries, compute deltas for all three categories
            if (isInstallEntry)
            {
                // A missing or non-object section falls back to an empty object. For example, an
                // install entry without agentDetails compared against a state that had them
                // reports every previous agent key with new set to null.
                var install = entry["install"] as JObject ?? new JObject();
                var config = entry["config"] as JObject ?? new JObject();
                var device = entry["device"] as JObject ?? new JObject();

                // Each delta is stored inside its own section under a fixed key. Example: previous
                // agentDetails {version:"1"} and current {version:"2"} give agentDetailsDelta
                // {version:{label, old:"1", new:"2"}}.
                install["agentDetailsDelta"] = ComputeInstallDelta(install, installState);
                config["configurationDetailsDelta"] = ComputeConfigDelta(config, configState);
                device["deviceDetailsDelta"] = ComputeDeviceDelta(device, deviceState);

                // The sections are cloned after their delta key was added, so the stored baseline
                // also holds the delta property. The next comparison ignores it, because only the
                // listed fields and the nested details objects are read. Cloning also keeps later
                // edits to the entry from changing the state.
                installState = (install.DeepClone() as JObject) ?? new JObject();
                configState = (config.DeepClone() as JObject) ?? new JObject();
                deviceState = (device.DeepClone() as JObject) ?? new JObject();
                return;
            }

            // For configuration and device updates, compute the config and device deltas of the
            // sections the entry carries; a missing section keeps its state.
            var configEntry = entry["config"] as JObject;
            // On this path there is no empty fallback: a section that is absent or not an object
            // yields null and is skipped entirely.
            var deviceEntry = entry["device"] as JObject;

            if (configEntry != null)
            {
                configEntry["configurationDetailsDelta"] = ComputeConfigDelta(configEntry, configState);
            }

            if (deviceEntry != null)
            {
                deviceEntry["deviceDetailsDelta"] = ComputeDeviceDelta(deviceEntry, deviceState);
            }

            // When a section is absent, the null-coalescing keeps the old state, so a config-only
            // update leaves the device baseline unchanged. The install state is never replaced on
            // this path.
            configState = (configEntry?.DeepClone() as JObject) ?? configState;
            deviceState = (deviceEntry?.DeepClone() as JObject) ?? deviceState;
        }

        /// <summary>
        /// Compute delta for install details.
        /// Only agentDetails are tracked in install delta (deviceDetails are in device delta).
        /// </summary>
        private JObject ComputeInstallDelta(JObject currentInstall, JObject previousInstall)
        {
            // A null on either side gives an empty delta instead of reporting every field as
            // changed; for example, an install entry with no stored install state reports no agent
            // changes.
            if (currentInstall == null || previousInstall == null)
            {
                return new JObject();
            }

            var currentAgent = currentInstall["agentDetails"] as JObject;
            var previousAgent = previousInstall["agentDetails"] as JObject;

            // If only one side has agentDetails, the other is treated as empty, so every key shows
            // as added or removed; if neither side has it, the delta is empty.
            if (currentAgent != null || previousAgent != null)
            {
                // Clones are taken so that removing offline below changes neither the entry nor
                // the stored state.
                var currentAgentClean = currentAgent != null ? currentAgent.DeepClone() as JObject : new JObject();
                var previousAgentClean = previousAgent != null ? previousAgent.DeepClone() as JObject : new JObject();

                // Remove offline from both to exclude from delta
                currentAgentClean.Remove("offline");
                // With offline gone from both sides, a change in that flag alone produces no agent
                // delta entry.
                previousAgentClean.Remove("offline");

                return ComputeObjectDelta(currentAgentClean, previousAgentClean);
            }

            return new JObject();
        }

        /// <summary>
        /// Compute delta for configuration details.
        /// </summary>
        public JObject ComputeConfigDelta(JObject currentConfig, JObject previousConfig)
        {
            var delta = new JObject();

            // Null on either side gives an empty delta; within ComputeDeltas only the previous
            // state can be null here.
            if (currentConfig == null || previousConfig == null)
            {
                return delta;
            }

            // Check top-level config fields
            foreach (var field in ConfigFields)
            {
                // A missing key reads as null, and DeepEquals treats two nulls as equal, so a
                // field absent on both sides is not reported. An explicit JSON null does differ
                // from a missing key, so going from absent to null is reported.
                var currentValue = currentConfig.TryGetValue(field, out var curr) ? curr : null;
                var previousValue = previousConfig.TryGetValue(field, out var prev) ? prev : null;

                if (!JToken.DeepEquals(currentValue, previousValue))
                {
                    var deltaEntry = new JObject();
                    deltaEntry["label"] = GetConfigFieldLabel(field);
                    
                    // For forceMfaEnabled, write boolean values as "True"/"False" strings
                    if (field == "forceMfaEnabled")
                    {
                        // For this field both old and new end up as the strings "True" or "False",
                        // any other token's ToString text, or JSON null. Example: previous false
                        // and current true give old "False" and new "True".
                        if (previousValue != null)
                        {
                            // Has explicit previous value, convert to string
                            if (previousValue.Type == JTokenType.Boolean)
                            {
                                deltaEntry["old"] = previousValue.Value<bool>() ? "True" : "False";
                            }
                            else
                            {
                                deltaEntry["old"] = previousValue.ToString();
                            }
                        }
                        else
                        {
                            // A missing previous value is written as an explicit JSON null, so old
                            // is always present in the entry.
                            deltaEntry["old"] = JValue.CreateNull();
                        }
                        
                        if (currentValue != null)
                        {
                            if (currentValue.Type == JTokenType.Boolean)
                            {
                                deltaEntry["new"] = currentValue.Value<bool>() ? "True" : "False";
                            }
                            else
                            {
                                deltaEntry["new"] = currentValue.ToString();
                            }
                        }
                        else
                        {
                            deltaEntry["new"] = JValue.CreateNull();
                        }
                    }
                    else
                    {
                        // For other fields, clone values
                        deltaEntry["old"] = previousValue != null ? previousValue.DeepClone() : JValue.CreateNull();
                        deltaEntry["new"] = currentValue != null ? currentValue.DeepClone() : JValue.CreateNull();
                    }

                    delta[field] = deltaEntry;
                }
            }

            // Check configurationDetails
            var currentConfigDetails = currentConfig["configurationDetails"] as JObject;
            var previousConfigDetails = previousConfig["configurationDetails"] as JObject;

            // As with agent details, a details object present on one side only is compared against
            // an empty object.
            if (currentConfigDetails != null || previousConfigDetails != null)
            {
                var currentClean = currentConfigDetails != null ? currentConfigDetails.DeepClone() as JObject : new JObject();
                var previousClean = previousConfigDetails != null ? previousConfigDetails.DeepClone() as JObject : new JObject();

                // Remove offline and AppSecret from both before comparing
                currentClean.Remove("offline");
                previousClean.Remove("offline");
                // AppSecret is removed together with offline, so a change to either key at this
                // level produces no delta entry, and its value is not copied into the delta.
                currentClean.Remove("AppSecret");
                previousClean.Remove("AppSecret");

                var configDetailsDelta = ComputeObjectDelta(currentClean, previousClean);
                foreach (var prop in configDetailsDelta.Properties())
                {
                    // Details keys are merged into the same delta object as the top-level fields;
                    // a details key with the same name as a top-level field overwrites that
                    // earlier entry.
                    delta[prop.Name] = prop.Value;
                }
            }

            return delta;
        }

        /// <summary>
        /// Compute delta for device details.
        /// </summary>
        public JObject ComputeDeviceDelta(JObject currentDevice, JObject previousDevice)
        {
            var delta = new JObject();

            if (currentDevice == null || previousDevice == null)
            {
                return delta;
            }

            // Check top-level device fields
            foreach (var field in DeviceFields)
            {
                var currentValue = currentDevice.TryGetValue(field, out var curr) ? curr : null;
                var previousValue = previousDevice.TryGetValue(field, out var prev) ? prev : null;

                if (!JToken.DeepEquals(currentValue, previousValue))
                {
                    var deltaEntry = new JObject();
                    deltaEntry["old"] = previousValue != null ? previousValue.DeepClone() : JValue.CreateNull();
                    deltaEntry["new"] = currentValue != null ? currentValue.DeepClone() : JValue.CreateNull();
                    delta[field] = deltaEntry;
                }
            }

            // Check deviceDetails
            var currentDeviceDetails = currentDevice["deviceDetails"] as JObject;
            var previousDeviceDetails = previousDevice["deviceDetails"] as JObject;

            if (currentDeviceDetails != null || previousDeviceDetails != null)
            {
                var currentClean = currentDeviceDetails != null ? currentDeviceDetails.DeepClone() as JObject : new JObject();
                var previousClean = previousDeviceDetails != null ? previousDeviceDetails.DeepClone() as JObject : new JObject();

                // Remove offline from both before comparing
                currentClean.Remove("offline");
                // offline is dropped before comparing, so it never shows up in the device delta.
                // The remaining deviceDetails keys are then merged into the same object as the
                // top-level fields.
                previousClean.Remove("offline");

                var deviceDetailsDelta = ComputeObjectDelta(currentClean, previousClean);
                foreach (var prop in deviceDetailsDelta.Properties())
                {
                    delta[prop.Name] = prop.Value;
                }
            }

            return delta;
        }

        /// <summary>
        /// Compute delta between two JSON objects (key-value pairs).
        /// </summary>
        public JObject ComputeObjectDelta(JObject current, JObject previous)
        {
            var delta = new JObject();

            if (current == null || previous == null)
            {
                return delta;
            }

            // Keys from both sides are gathered case-insensitively, so "Port" and "port" count as
            // one key. Previous keys are added first, so the previous side's spelling becomes the
            // delta key.
            var allKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var prop in previous.Properties())
            {
                allKeys.Add(prop.Name);
            }
            foreach (var prop in current.Properties())
            {
                allKeys.Add(prop.Name);
            }

            // HashSet enumeration order is not defined, so the order of keys in the resulting
            // delta should not be relied on.
            foreach (var key in allKeys)
            {
                // Values are read through the configuration collector instead of by direct
                // indexing, so its lookup rules decide what counts as present for a key.
                var currentValue = ExtractConfigurationValue(current, key);
                var previousValue = ExtractConfigurationValue(previous, key);

                // A key present on one side only appears with old or new as JSON null. Example:
                // previous {timeout:30} and current {} give timeout:{label, old:30, new:null}.
                if (!JToken.DeepEquals(currentValue, previousValue))
                {
                    var deltaEntry = new JObject();

                    // label comes first
                    deltaEntry["label"] = GetConfigurationLabel(key);

                    // old comes second
                    deltaEntry["old"] = previousValue != null ? previousValue.DeepClone() : JValue.CreateNull();

                    // new comes last
                    deltaEntry["new"] = currentValue != null ? currentValue.DeepClone() : JValue.CreateNull();

                    delta[key] = deltaEntry;
                }
            }

            return delta;
        }

        /// <summary>
        /// Extract configuration value, checking both direct value and configurationDetails.
        /// </summary>
        private JToken ExtractConfigurationValue(JObject configurationDetails, string key)
        {
            return m_configurationCollector.ExtractConfigurationValue(configurationDetails, key);
        }

        /// <summary>
        /// Get human-readable label for a configuration key.
        /// </summary>
        private string GetConfigurationLabel(string key)
        {
            return m_configurationCollector.GetConfigurationLabel(key);
        }

        /// <summary>
        /// Get human-readable label for a config field.
        /// </summary>
        private string GetConfigFieldLabel(string field)
        {
            // Matching ignores case; any other field name is used unchanged as its own label.
            if (field.ToLowerInvariant() == "forcemfaenabled")
            {
                return "Force melroNix 2FA on Logon";
            }
            return field;
        }
    }
}

/*
 * Checks the building blocks of the audit jobs one at a time: delta computation, queue and disk
 * merging, response parsing, endpoints and signed headers, audit files, payload routing, registry
 * value forms, install markers and ids, the event queue and payload statuses. Each test sets
 * registry or file state through the shared test environment and asserts on the exact JSON or
 * values produced. Some tests reset singletons or static caches first, because those persist
 * across tests in one process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using log4net;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using pGina.Service.Impl;
using Xunit;

namespace pGina.Tests
{
    /// <summary>
    /// The rules, branches and error paths that the audit jobs rest on, one test per part.
    /// </summary>
    public class AuditRuleTests
    {
        /// <summary>
        /// The agent version helper reads DisplayVersion under this key, as the marker test shows.
        /// </summary>
        private const string UninstallKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + AuditConfiguration.InstallerProductCode;
        private static readonly ILog Logger = LogManager.GetLogger("tests");

        public AuditRuleTests()
        {
            // xUnit builds a new instance for every test, so this setup runs before each one.
            TestEnvironment.Ensure();
        }

        private static void AssertJson(string expected, JToken actual)
        {
            // DeepEquals ignores property order but not token type, so "True" and true differ. The
            // actual JSON becomes the failure message.
            Assert.True(JToken.DeepEquals(JToken.Parse(expected), actual), actual?.ToString());
        }

        [Fact]
        public void DeltaComputerListsChangedValuesAndCarriesStates()
        {
            var computer = new AuditDeltaComputer(Logger, new ConfigurationCollector(Logger));
            // The install section below changes only "offline", yet the install delta stays empty.
            // AppSecret and "offline" also change in config but are missing from the config delta,
            // so none of those keys is reported.
            JObject installState = JObject.Parse("{'agentDetails':{'version':'1.0','offline':true}}");
            JObject configState = JObject.Parse("{'forceMfaEnabled':false,'configurationDetails':{'EnableMotd':{'value':'True'},'AppSecret':{'value':'a'},'offline':{'value':'1'}}}");
            JObject deviceState = JObject.Parse("{'deviceName':'old','deviceDetails':{'ram':'8 GB'}}");
            JObject entry = JObject.Parse(@"{'install':{'agentDetails':{'version':'1.0','offline':false}},
                'config':{'forceMfaEnabled':true,'configurationDetails':{'EnableMotd':{'value':'False'},'AppSecret':{'value':'b'},'offline':{'value':'2'}}},
                'device':{'deviceName':'new','deviceDetails':{'ram':'16 GB'}}}");

            computer.ComputeDeltas(entry, ref installState, ref configState, ref deviceState, true);

            Assert.Empty((JObject)entry["install"]["agentDetailsDelta"]);
            var configDelta = (JObject)entry["config"]["configurationDetailsDelta"];
            Assert.Equal(new[] { "forceMfaEnabled", "EnableMotd" }, configDelta.Properties().Select(p => p.Name));
            // The boolean forceMfaEnabled, false before and true after, is reported with a label
            // and string values "False" and "True".
            AssertJson("{'label':'Force melroNix 2FA on Logon','old':'False','new':'True'}", configDelta["forceMfaEnabled"]);
            AssertJson("{'label':'Enable MOTD','old':'True','new':'False'}", configDelta["EnableMotd"]);
            var deviceDelta = (JObject)entry["device"]["deviceDetailsDelta"];
            AssertJson("{'old':'old','new':'new'}", deviceDelta["deviceName"]);
            // Device changes carry no label, and a nested detail such as ram keeps its own old/new
            // pair.
            Assert.Equal("16 GB", (string)deviceDelta["ram"]["new"]);
            // With true, the install section replaced the carried install state, so offline is now
            // false.
            Assert.False((bool)installState["agentDetails"]["offline"]);

            JObject installAfterInstallEntry = installState;
            // An entry without an install section, passed with false, leaves the very same install
            // state object while config still advances.
            computer.ComputeDeltas(JObject.Parse("{'config':{'forceMfaEnabled':false},'device':{}}"), ref installState, ref configState, ref deviceState, false);
            Assert.Same(installAfterInstallEntry, installState);
            Assert.False((bool)configState["forceMfaEnabled"]);

            JObject configBeforeDeviceUpdate = configState;
            // An entry with only a device section keeps the config state object and updates the
            // device state.
            computer.ComputeDeltas(JObject.Parse("{'device':{'deviceName':'newer'}}"), ref installState, ref configState, ref deviceState, false);
            Assert.Same(configBeforeDeviceUpdate, configState);
            Assert.Equal("newer", (string)deviceState["deviceName"]);
        }

        [Fact]
        public void MergerPrefersTheQueueCopyAndKeepsDiskOrder()
        {
            JArray disk = JArray.Parse("[{'auditUUID':'A','from':'disk'},{'note':'disk without uuid'},{'auditUUID':'B','from':'disk'}]");
            JArray queue = JArray.Parse("[{'auditUUID':'a','from':'queue'},{'note':'queue without uuid'},{'auditUUID':'C','from':'queue'}]");

            // Matching on auditUUID ignores case, so disk "A" and queue "a" are one entry, and the
            // queue copy takes disk's place. Unmatched queue entries follow, then entries without
            // a UUID, disk's before queue's.
            JArray merged = AuditInstallAuditMerger.MergePreferQueue(disk, queue);

            Assert.Equal(
                new[] { "a/queue", "B/disk", "C/queue", "/disk without uuid", "/queue without uuid" },
                merged.Select(t => (string)t["auditUUID"] + "/" + ((string)t["from"] ?? (string)t["note"])));
        }

        [Fact]
        public void ResponseParserReadsTheFirstBooleanAndDefectsOnlyOnFailure()
        {
            var parser = new AuditResponseParser(Logger);
            // The first named property holding a JSON boolean decides. Here success gives false;
            // the string "no" is passed over, so status gives true. Text that is not JSON gives
            // false.
            Assert.False(parser.ParseBooleanResponse("{'success':false,'status':true}", "success", "status"));
            Assert.True(parser.ParseBooleanResponse("{'success':'no','status':true}", "success", "status"));
            Assert.False(parser.ParseBooleanResponse("not json", "success"));

            // %s becomes false or true below, making a failed and a successful response with the
            // same lists.
            const string defects = "{'success':%s,'data':{'defectedAuditUUIDList':['u1',7,''],'defectDetails':{'u1':'bad'}}}";
            DefectedAuditsResult failed = parser.ParseDefectedAudits(defects.Replace("%s", "false"));
            // On failure only non-empty string UUIDs are kept, so 7 and "" are dropped.
            Assert.Equal(new[] { "u1" }, failed.DefectedUuids);
            Assert.Equal("bad", failed.DefectDetails["u1"]);
            // With success true, the defect lists are ignored entirely.
            DefectedAuditsResult succeeded = parser.ParseDefectedAudits(defects.Replace("%s", "true"));
            Assert.False(succeeded.HasDefectedAudits);
            Assert.Empty(succeeded.DefectDetails);
        }

        [Fact]
        public void EndpointsAndHeadersFollowTheHostAndKeys()
        {
            // The audit URLs keep only scheme, host and port, so "/moas" is dropped. The settings
            // URL keeps the path and trims a trailing slash.
            Assert.Equal("http://h:1/services/digital-audit/api/v1/audit/mfa/agent/install",
                new AuditEndpointHelper(() => "http://h:1/moas").GetInstallationAuditEndpointUrl());
            var trailingSlash = new AuditEndpointHelper(() => "http://h:1/moas/");
            Assert.Equal("http://h:1/services/digital-audit/api/v1/audit/mfa/agent/config", trailingSlash.GetConfigurationAuditEndpointUrl());
            Assert.Equal("http://h:1/moas/api/settings", trailingSlash.GetApiSettingsUrl());

            Dictionary<string, string> signed = new AuditHeaderHelper(Logger, () => "cust", () => "key").GenerateAuditHeaders();
            using (var sha512 = SHA512.Create())
            {
                // Authorization is the lowercase hex SHA-512 of customer key, timestamp and API
                // key, concatenated in that order as UTF-8.
                string expected = string.Concat(sha512.ComputeHash(Encoding.UTF8.GetBytes("cust" + signed["Timestamp"] + "key")).Select(b => b.ToString("x2")));
                Assert.Equal(expected, signed["Authorization"]);
            }

            // A blank API key leaves out only Authorization, and a null customer key gives no
            // headers at all.
            Dictionary<string, string> unsigned = new AuditHeaderHelper(Logger, () => "cust", () => " ").GenerateAuditHeaders();
            Assert.Equal(new[] { "Customer-Key", "Timestamp" }, unsigned.Keys.OrderBy(k => k));
            Assert.Empty(new AuditHeaderHelper(Logger, () => null, () => "key").GenerateAuditHeaders());
        }

        [Fact]
        public void FilesReadBothLayoutsAndRefreshTakesOnlyAUsableCustomerKey()
        {
            var files = new AuditFileManager(Logger, "rules-test-lock");
            string folder = Path.Combine("rules", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string bare = Path.Combine(folder, "bare.txt");
            string envelope = Path.Combine(folder, "envelope.txt");
            string invalid = Path.Combine(folder, "invalid.txt");
            File.WriteAllText(bare, "[{'auditUUID':'u1'}]");
            File.WriteAllText(envelope, "{'data':[{'auditUUID':'u2'}]}");
            File.WriteAllText(invalid, "{'data':[");
            // A bare array and a {data:[...]} envelope both read the same way. Broken JSON yields
            // an empty array instead of throwing.
            Assert.Equal("u1", (string)Assert.Single(files.ReadAuditEntriesFromFile(bare))["auditUUID"]);
            Assert.Equal("u2", (string)Assert.Single(files.ReadAuditEntriesFromFile(envelope))["auditUUID"]);
            Assert.Empty(files.ReadAuditEntriesFromFile(invalid));

            // "U2" matches the existing "u2" regardless of case and is skipped, so only u3 is
            // appended.
            files.AppendDefectedAuditsToFile(envelope, new List<JToken> { JObject.Parse("{'auditUUID':'U2'}"), JObject.Parse("{'auditUUID':'u3'}") });
            Assert.Equal(new[] { "u2", "u3" }, files.ReadAuditEntriesFromFile(envelope).Select(t => (string)t["auditUUID"]));

            JObject payload = JObject.Parse("{'audit':{'customerId':'old','actor':{'customerId':'old'},'target':{'customerId':'old'}}}");
            // With no customer key the refresh fails and leaves the payload alone; with one, every
            // customerId at any depth is replaced.
            TestEnvironment.SetPluginValue("CustomerKey", null);
            Assert.False(AuditPayloadCustomerIdRefresher.TryRefreshCustomerId(payload, Logger));
            Assert.Equal("old", (string)payload["audit"]["customerId"]);
            TestEnvironment.SetPluginValue("CustomerKey", "live");
            Assert.True(AuditPayloadCustomerIdRefresher.TryRefreshCustomerId(payload, Logger));
            Assert.Equal(new[] { "live", "live", "live" }, payload.SelectTokens("$..customerId").Select(t => (string)t));
        }

        [Fact]
        public void PayloadProcessorRoutesAndSkipsBadPayloads()
        {
            QueuedEvent Event(string eventType, string payload) => new QueuedEvent { EventType = eventType, Payload = payload };
            QueuedEvent[] snapshot =
            {
                Event("INSTALLATION_SUCCESS", "{'auditUUID':'by-type'}"),
                Event("configuration_audit", "{'auditUUID':'by-section','install':{}}"),
                Event("configuration_audit", "{'auditUUID':'config'}"),
                Event("configuration_audit", "{'auditUUID':"),
                Event("configuration_audit", " "),
                null
            };

            // The INSTALLATION_SUCCESS type or an install section routes a payload to the install
            // list, and other payloads go to config. Broken JSON, blank text and a null event are
            // skipped. Each flag array has one slot per snapshot position.
            AuditPayloadsResult result = new AuditPayloadProcessor(Logger).ProcessPayloads(snapshot, null, null, null);

            Assert.Equal(new[] { "by-type", "by-section" }, result.InstallPayloads.Select(t => (string)t["auditUUID"]));
            Assert.Equal(new[] { "config" }, result.ConfigPayloads.Select(t => (string)t["auditUUID"]));
            Assert.Equal(new[] { true, true, false, false, false, false }, result.InstallIncluded);
            Assert.Equal(new[] { false, false, true, false, false, false }, result.ConfigIncluded);
        }

        [Fact]
        public void RegistrySettingsAcceptDwordAndStringForms()
        {
            void Root(string name, object value) => TestEnvironment.SetValue(AuditConfiguration.RootRegistryPath, name, value);
            void Gate(object value) => TestEnvironment.SetPluginValue(AuditConfiguration.EnableAuditSendEligibilityGateRegistryValue, value);

            // DWORD 1 and the string "true" enable the setting, but the string "1" does not.
            Root("ForceMelroNix", 1);
            Assert.True(RegistryHelper.GetForceMfaSetting(Logger));
            Root("ForceMelroNix", "true");
            Assert.True(RegistryHelper.GetForceMfaSetting(Logger));
            Root("ForceMelroNix", "1");
            Assert.False(RegistryHelper.GetForceMfaSetting(Logger));

            // A missing gate value defaults to enabled. DWORD 0, "false" and "0" disable it, while
            // "5" leaves it enabled.
            Gate(null);
            Assert.True(RegistryHelper.GetEnableAuditSendEligibilityGate(Logger));
            Gate(0);
            Assert.False(RegistryHelper.GetEnableAuditSendEligibilityGate(Logger));
            Gate("false");
            Assert.False(RegistryHelper.GetEnableAuditSendEligibilityGate(Logger));
            Gate("0");
            Assert.False(RegistryHelper.GetEnableAuditSendEligibilityGate(Logger));
            Gate("5");
            Assert.True(RegistryHelper.GetEnableAuditSendEligibilityGate(Logger));
            // The gate is removed again so later tests see the default.
            Gate(null);

            var collector = new ConfigurationCollector(Logger, () => "running");
            Root("EnableMotd", 0);
            Root("RememberLogin", "TRUE");
            // For the domain gateway value, 12 reads as True here and 5 reads as False below.
            Root(AuditConfiguration.DomainGatewayRegistryValueName, 12);
            JObject details = collector.GetConfigurationDetails();
            Assert.Equal("False", (string)details["EnableMotd"]["value"]);
            Assert.Equal("True", (string)details["RememberLogin"]["value"]);
            Assert.Equal("True", (string)details[AuditConfiguration.DomainGatewayRegistryValueName]["value"]);
            // The injected status "running" is reported upper-cased.
            Assert.Equal("RUNNING", (string)details["pginaServiceStatus"]["value"]);
            Root(AuditConfiguration.DomainGatewayRegistryValueName, 5);
            Assert.Equal("False", (string)collector.GetConfigurationDetails()[AuditConfiguration.DomainGatewayRegistryValueName]["value"]);
        }

        [Fact]
        public void InstallationMarkerDeviceIdAndAgentVersionPersist()
        {
            var tracker = new InstallationStateTracker(Logger);
            // With the marker deleted, the first call returns true and leaves a marker, so the
            // second call returns false.
            File.Delete(AuditConfiguration.GetInstallMarkerFilePath());
            Assert.True(tracker.IsFirstInstallation());
            Assert.False(tracker.IsFirstInstallation());

            const string storedId = "0F8FAD5B-D9CB-469F-A165-70867728950E";
            TestEnvironment.SetValue(@"SOFTWARE\melroNix\DeviceIdentity", "DeviceId", storedId);
            // The static cache is cleared by reflection, so the builder reads the stored registry
            // id instead of one cached by an earlier test.
            typeof(DeviceIdBuilder).GetField("s_cachedDeviceId", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            // The stored id comes back lower-cased.
            Assert.Equal(storedId.ToLowerInvariant(), new DeviceIdBuilder(Logger, new DeviceInfoCollector(Logger)).BuildDeterministicDeviceId());

            var versions = new AgentVersionHelper(Logger);
            // Without DisplayVersion the assembly version is used; once the value is set it wins,
            // and it is removed afterwards for later tests.
            TestEnvironment.SetValue(UninstallKeyPath, "DisplayVersion", null);
            Assert.Equal(typeof(AgentVersionHelper).Assembly.GetName().Version.ToString(), versions.GetAgentVersion());
            TestEnvironment.SetValue(UninstallKeyPath, "DisplayVersion", "9.8.7");
            Assert.Equal("9.8.7", versions.GetAgentVersion());
            TestEnvironment.SetValue(UninstallKeyPath, "DisplayVersion", null);
        }

        [Fact]
        public void ServiceEventQueueIsFirstInFirstOut()
        {
            // The queue is a process-wide singleton, so it is cleared first. Dequeue on an empty
            // queue returns null.
            ServiceEventQueue queue = ServiceEventQueue.Instance;
            queue.Clear();
            Assert.Null(queue.Dequeue());
            queue.Enqueue("first", "1");
            queue.Enqueue("second", "2");
            Assert.Equal("first", queue.Dequeue().EventType);
            queue.Enqueue("third", "3");
            queue.Clear();
            Assert.Equal(0, queue.Count);
            Assert.Null(queue.Dequeue());
        }

        [Fact]
        public void PayloadBuilderMapsEachInstallationStatus()
        {
            var devices = new DeviceInfoCollector(Logger);
            var builder = new AuditPayloadBuilder(Logger, devices, new ConfigurationCollector(Logger, () => "RUNNING"),
                new DeviceIdBuilder(Logger, devices), () => "cust", () => true, () => "1.2.3");

            // Status matching ignores case, as "upgraded" shows. UNINSTALLED reports the service
            // as STOPPED even though the injected status is RUNNING.
            foreach (var (status, eventType, installationStatus, serviceStatus) in new[]
            {
                ("COMPLETED", "INSTALLATION_SUCCESS", "INSTALLED", "RUNNING"),
                ("upgraded", "UPGRADE_SUCCESS", "INSTALLED", "RUNNING"),
                ("UNINSTALLED", "UNINSTALLATION_SUCCESS", "UNINSTALLED", "STOPPED")
            })
            {
                JObject payload = builder.BuildInstallationAuditPayload(status);
                Assert.Equal(eventType, (string)payload["audit"]["eventType"]);
                Assert.Equal("SUCCESS", (string)payload["audit"]["status"]);
                Assert.Equal(installationStatus, (string)payload["install"]["installationStatus"]);
                Assert.Equal(serviceStatus, (string)payload["config"]["configurationDetails"]["pginaServiceStatus"]["value"]);
            }
        }
    }
}

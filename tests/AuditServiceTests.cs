/*
 * Runs the whole audit service against a local cloud stub and checks what is posted and what is
 * left on disk and in the queue. The cases are a first start, an upgrade, an unreachable server, a
 * rejected row, a legacy server version, registry changes and an uninstall. Each test prepares
 * files or markers, starts and stops a fresh service, then reads the stub's recorded output and
 * the installation audit file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using log4net;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using pGina.Service.Impl;
using Xunit;

namespace pGina.Tests
{
    public class AuditServiceTests
    {
        /// <summary>
        /// Reads the installation audit file the same way the service does, to check what remains
        /// on disk.
        /// </summary>
        private readonly AuditFileManager m_files = new AuditFileManager(LogManager.GetLogger("tests"));

        public AuditServiceTests()
        {
            TestEnvironment.Ensure();
            // Each test starts with an empty in-memory queue, no service registry tree and no
            // installer folder, so markers and files from earlier tests cannot carry over.
            InstallationEventQueue.Instance.ReplaceEntries(new List<QueuedEvent>());
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\pGina3", false);
            if (Directory.Exists(AuditConfiguration.InstallerRootPath))
            {
                Directory.Delete(AuditConfiguration.InstallerRootPath, true);
            }
        }

        private static void WriteFile(string path, string content)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
        }

        private static string Row(string auditUuid, string sections)
        {
            // The sections text is appended raw after the audit object, so it must begin with a
            // comma or be empty.
            return "{\"auditUUID\":\"" + auditUuid + "\",\"audit\":{\"customerId\":\"" + CloudStub.CustomerKey
                + "\",\"eventType\":\"INSTALLATION_SUCCESS\"}" + sections + "}";
        }

        private JArray InstallAuditRows()
        {
            return m_files.ReadAuditEntriesFromFile(AuditConfiguration.GetInstallAuditFilePath());
        }

        private static List<JObject> Sent(CloudStub cloud)
        {
            // Each recorded output item is parsed as one posted audit.
            return cloud.Output.Select(JObject.Parse).ToList();
        }

        [Fact]
        public void FirstStartSendsTheInstallerRows()
        {
            // A first start with one installer row sends that row, creates the install marker and
            // leaves the file empty.
            WriteFile(AuditConfiguration.GetInstallAuditFilePath(),
                "{\"data\":[" + Row("row-1", ",\"install\":{\"deviceId\":\"device-1\",\"installationStatus\":\"INSTALLED\"}") + "]}");
            using (var cloud = new CloudStub().Configure())
            {
                var service = new AuditService();
                service.Start();
                service.Stop();

                Assert.Equal(new[] { "row-1" }, Sent(cloud).Select(r => (string)r["auditUUID"]));
                Assert.True(File.Exists(AuditConfiguration.GetInstallMarkerFilePath()));
                Assert.Empty(InstallAuditRows());
            }
        }

        [Fact]
        public void UpgradeMarkerSendsTheUpgradedAuditWithItsDeltas()
        {
            WriteFile(AuditConfiguration.GetUpgradeFlagFilePath(), "upgrade");
            using (var cloud = new CloudStub().Configure())
            {
                var service = new AuditService();
                service.Start();
                service.Stop();

                JObject upgraded = Assert.Single(Sent(cloud));
                Assert.Equal("UPGRADE_SUCCESS", (string)upgraded["audit"]["eventType"]);
                // The upgraded audit's version delta has the payload's own version as its new
                // value.
                Assert.Equal((string)upgraded["install"]["version"], (string)upgraded["install"]["agentDetailsDelta"]["version"]["new"]);
                Assert.Equal("True", (string)upgraded["config"]["configurationDetailsDelta"]["EnableMotd"]["new"]);
                Assert.False(File.Exists(AuditConfiguration.GetUpgradeFlagFilePath()));
                Assert.Empty(InstallAuditRows());
            }
        }

        [Fact]
        public void AnAuditQueuedWhileTheCloudIsUnreachableIsSentByTheNextSend()
        {
            // Nothing listens on the free port until the stub opens there. The upgrade audit
            // queued by Start therefore stays in the file.
            int port = TestEnvironment.FreePort();
            TestEnvironment.SetPluginValue("Host", "http://127.0.0.1:" + port + "/moas");
            TestEnvironment.SetPluginValue("CustomerKey", CloudStub.CustomerKey);
            TestEnvironment.SetPluginValue("APIKey", CloudStub.ApiKey);
            WriteFile(AuditConfiguration.GetUpgradeFlagFilePath(), "upgrade");
            var service = new AuditService();
            service.Start();
            try
            {
                Assert.Single(InstallAuditRows());
                using (var cloud = new CloudStub(port: port))
                {
                    // An explicit send after the stub is up delivers the held audit and empties
                    // the file.
                    service.SendQueuedAudits(false);

                    Assert.Equal("UPGRADE_SUCCESS", (string)Assert.Single(Sent(cloud))["audit"]["eventType"]);
                    Assert.Empty(InstallAuditRows());
                }
            }
            finally
            {
                // Stop runs in finally so the timer and monitors are shut down even when an
                // assertion fails.
                service.Stop();
            }
        }

        [Fact]
        public void ADefectedRowIsSetAsideWhileGoodRowsAreSent()
        {
            // bad-row has no install section and ends up in the defected file, while good-row is
            // sent and nothing stays queued.
            WriteFile(AuditConfiguration.GetInstallAuditFilePath(), "{\"data\":["
                + Row("good-row", ",\"install\":{\"deviceId\":\"device-1\"}") + "," + Row("bad-row", string.Empty) + "]}");
            using (var cloud = new CloudStub().Configure())
            {
                var service = new AuditService();
                service.Start();
                service.Stop();

                Assert.Equal(new[] { "good-row" }, Sent(cloud).Select(r => (string)r["auditUUID"]));
                JArray defected = m_files.ReadAuditEntriesFromFile(AuditConfiguration.GetDefectedAuditsFilePath());
                Assert.Equal("bad-row", (string)Assert.Single(defected)["auditUUID"]);
                Assert.Equal(0, InstallationEventQueue.Instance.Count);
                Assert.Empty(InstallAuditRows());
            }
        }

        [Fact]
        public void ALegacyServerVersionKeepsAuditsOnDiskOnly()
        {
            WriteFile(AuditConfiguration.GetUpgradeFlagFilePath(), "upgrade");
            // The stub reports 5.1.0, which the delivery gate blocks. Nothing is posted and the
            // queue empties, but the upgrade audit stays on disk.
            using (var cloud = new CloudStub("5.1.0").Configure())
            {
                var service = new AuditService();
                service.Start();
                service.Stop();

                Assert.Empty(cloud.Output);
                Assert.Equal(0, InstallationEventQueue.Instance.Count);
                Assert.Equal("UPGRADE_SUCCESS", (string)Assert.Single(InstallAuditRows())["audit"]["eventType"]);
            }
        }

        [Fact]
        public void AWatchedRegistryChangeSendsAConfigurationAudit()
        {
            WriteFile(AuditConfiguration.GetUpgradeFlagFilePath(), "upgrade");
            using (var cloud = new CloudStub().Configure())
            {
                var service = new AuditService();
                service.Start();
                try
                {
                    TestEnvironment.SetValue(AuditConfiguration.RootRegistryPath, "EnableMotd", "False");
                    TestEnvironment.SetValue(AuditConfiguration.RootRegistryPath, "LogLocation", "/tmp");
                    // LogLocation is not watched, so its notification adds nothing beyond the
                    // upgrade audit already sent.
                    service.OnRegistryChanged(null, Change("LogLocation"));
                    Assert.Single(Sent(cloud));

                    // EnableMotd is watched, so a CONFIG_UPDATE carrying its change from True to
                    // False is sent at once.
                    service.OnRegistryChanged(null, Change("EnableMotd"));
                    JObject update = Sent(cloud).Last();
                    Assert.Equal("CONFIG_UPDATE", (string)update["audit"]["eventType"]);
                    JToken delta = update["config"]["configurationDetailsDelta"]["EnableMotd"];
                    Assert.Equal("True", (string)delta["old"]);
                    Assert.Equal("False", (string)delta["new"]);
                }
                finally
                {
                    service.Stop();
                }
            }
        }

        private static RegistryChangeNotification Change(string valueName)
        {
            // Builds a notification for the root path that names one changed value, alongside two
            // empty dictionaries.
            return new RegistryChangeNotification(AuditConfiguration.RootRegistryPath, DateTime.UtcNow,
                new Dictionary<string, string>(), new Dictionary<string, string>(), new List<string> { valueName });
        }

        [Fact]
        public void StopWithTheUninstallMarkerSendsTheUninstalledAudit()
        {
            using (var cloud = new CloudStub().Configure())
            {
                var service = new AuditService();
                service.Start();
                // The uninstall marker is written after Start, so Stop alone sends the uninstalled
                // audit and removes both markers.
                WriteFile(AuditConfiguration.GetUninstallFlagFilePath(), "uninstall");
                service.Stop();

                JObject uninstalled = Assert.Single(Sent(cloud));
                Assert.Equal("UNINSTALLATION_SUCCESS", (string)uninstalled["audit"]["eventType"]);
                Assert.False(File.Exists(AuditConfiguration.GetUninstallFlagFilePath()));
                Assert.False(File.Exists(AuditConfiguration.GetInstallMarkerFilePath()));
            }
        }
    }
}

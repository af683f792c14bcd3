/*
 * Holds the fixed settings shared by install and configuration auditing: an installer root and the
 * file paths derived from it, marker file names, event type and outcome strings, default field
 * values, registry key paths and registry value names. The path getters only join strings with
 * Path.Combine and never touch the disk, so callers must create any folders and check that files
 * exist. ConfigRegistryKeyFilters pairs registry key paths with the value names watched under each
 * key. Everything here is const or static readonly, so it is read-only apart from the mutable
 * collections in that dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace pGina.Service.Impl
{
    /// <summary>
    /// Centralizes static audit/installer configuration to keep future path or endpoint changes low risk.
    /// </summary>
    public static class AuditConfiguration
    {
        // File paths
        public const string InstallerRootPath = @"C:\Program Files\melroNixCredProviderInstaller";
        /// <summary>
        /// Audit files and the service status state file go in this subfolder of the installer
        /// root.
        /// </summary>
        public const string LogsFolderName = "log";
        /// <summary>
        /// The uninstall and upgrade marker files live in this subfolder, while the install marker
        /// sits directly in the root.
        /// </summary>
        public const string UninstallerFolderName = "Uninstaller";

        public const string InstallAuditFileName = "installAudit.txt";
        public const string DefectedAuditsFileName = "defectedAudits.txt";
        public const string InstallMarkerFileName = "install.marker";
        public const string UninstallFlagFileName = "uninstaller.marker";
        public const string UpgradeFlagFileName = "upgrade.marker";
        public const string PginaServiceStatusStateFileName = "pginaServiceStatus.state";

        public static readonly Version MinimumOnPremAuditServerVersion = new Version(5, 2, 0);
        public static readonly TimeSpan AuditSettingsPolicyCacheDuration = TimeSpan.FromMinutes(10);

        /// <summary>
        /// Keys and value names both use OrdinalIgnoreCase, so differences in letter case never
        /// cause a miss. The indexer-style initializer replaces an earlier entry if a key repeats.
        /// RootRegistryPath and the named value constants are const, so their declaration further
        /// down has no effect on initialization order. If any of them became static readonly, it
        /// would still be null when this initializer runs. The key paths name no hive and no
        /// WOW6432Node view.
        /// </summary>
        public static readonly Dictionary<string, HashSet<string>> ConfigRegistryKeyFilters =
            new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase)
            {
                [RootRegistryPath] = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                {
                    "EnableUACMFA",
                    "isPasswordlessEnabled",
                    "onlyRemoteSession2FA",
                    "EnableSharedIdentity",
                    "RememberLogin",
                    "RememberLoginTimeout",
                    DomainGatewayRegistryValueName,
                    "LastUsernameEnable",
                    "ShowResetPasswordOption",
                    "EnableRecoveryCodeLogin",
                    "CredentialProviderDefaultTile",
                    "EnableMotd",
                    ForceMfaRegistryValue
                },
                [@"SOFTWARE\pGina3\Plugins\ffd3547a-c950-4ef4-bb0e-b6523965c021"] = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                {
                    "UseDeviceName",
                    "CustomMachineName",
                    "ApplicationName",
                    "Skip2FAIfNotEnabled",
                    "Skip2FAIfNotPresent",
                    HostRegistryValue,
                    CustomerIdRegistryValue,
                    "APIKey",
                    "ApiKey"
                },
                [@"SOFTWARE\pGina3\Plugins\81f8034e-e278-4754-b10c-7066656de5b7"] = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                {
                    "Domain",
                    "fetchUsername"
                }
            };

        /// <summary>
        /// With the current constants this gives C:\Program
        /// Files\melroNixCredProviderInstaller\log.
        /// </summary>
        public static string GetLogsFolderPath()
        {
            return Path.Combine(InstallerRootPath, LogsFolderName);
        }

        /// <summary>
        /// Example: C:\Program Files\melroNixCredProviderInstaller\log\installAudit.txt. Nothing
        /// here creates the folder.
        /// </summary>
        public static string GetInstallAuditFilePath()
        {
            return Path.Combine(GetLogsFolderPath(), InstallAuditFileName);
        }

        /// <summary>
        /// Placed in the same log folder as the install audit file, under a separate file name.
        /// </summary>
        public static string GetDefectedAuditsFilePath()
        {
            return Path.Combine(GetLogsFolderPath(), DefectedAuditsFileName);
        }

        public static string GetInstallMarkerFilePath()
        {
            return Path.Combine(InstallerRootPath, InstallMarkerFileName);
        }

        public static string GetUninstallFlagFilePath()
        {
            return Path.Combine(InstallerRootPath, UninstallerFolderName, UninstallFlagFileName);
        }

        public static string GetUpgradeFlagFilePath()
        {
            // Stored in the same Uninstaller folder as the uninstall marker, so both markers share
            // one parent directory.
            return Path.Combine(InstallerRootPath, UninstallerFolderName, UpgradeFlagFileName);
        }

        public static string GetPginaServiceStatusStateFilePath()
        {
            // The service status state file is kept in the log folder, next to the audit files.
            return Path.Combine(GetLogsFolderPath(), PginaServiceStatusStateFileName);
        }
        
        // Filesystem synchronisation
        public const string InstallAuditFileMutexName = @"Global\InstallAuditFileLock";

        // Event naming and message constants
        public const string ConfigurationAuditEventType = "configuration_audit";
        /// <summary>
        /// Event types are lowercase, while the outcome codes that follow are uppercase.
        /// </summary>
        public const string InstallationAuditEventType = "installation_audit";

        public const string MfaAgentInstallSuccess = "INSTALLATION_SUCCESS";
        public const string MfaAgentInstallFailure = "INSTALLATION_FAILURE";
        public const string MfaAgentUpgradeSuccess = "UPGRADE_SUCCESS";
        public const string MfaAgentUpgradeFailure = "UPGRADE_FAILURE";
        public const string MfaAgentUninstallSuccess = "UNINSTALLATION_SUCCESS";
        public const string MfaAgentUninstallFailure = "UNINSTALLATION_FAILURE";

        public const string ConfigUpdateEventType = "CONFIG_UPDATE";
        /// <summary>
        /// A registry value name only; this file does not say which key holds it.
        /// </summary>
        public const string EnableAuditSendEligibilityGateRegistryValue = "EnableAuditSendEligibilityGate";

        // Default endpoints/tokens
        public const string DefaultHost = @"https://login.example/moas";
        /// <summary>
        /// The default actor, target and address strings follow this one.
        /// </summary>
        public const string DefaultCustomerId = "UnknownCustomer";

        public const string DefaultActorIdentifier = "admin";
        public const string DefaultActorDisplayName = "System Admin";
        public const string DefaultTargetType = "DEVICE";
        public const string DefaultIpAddress = "Unknown";
        
        /// <summary>
        /// The path is relative to a hive, which the caller chooses, as AgentVersionHelper does
        /// with Registry.LocalMachine.
        /// </summary>
        public const string RootRegistryPath = @"SOFTWARE\pGina3";
        /// <summary>
        /// The same string is also the last segment of DomainUserPluginRegistryPath, so it serves
        /// as both a value name under the root and a plugin subkey name.
        /// </summary>
        public const string DomainGatewayRegistryValueName = "81f8034e-e278-4754-b10c-7066656de5b7";

        public const string TfaAuthPluginRegistryPath = @"SOFTWARE\pGina3\Plugins\ffd3547a-c950-4ef4-bb0e-b6523965c021";
        /// <summary>
        /// The same plugin key as the native path above, reached through the 32-bit registry view.
        /// </summary>
        public const string TfaAuthPluginRegistryPathWow6432 =
            @"SOFTWARE\WOW6432Node\pGina3\Plugins\ffd3547a-c950-4ef4-bb0e-b6523965c021";

        public const string DomainUserPluginRegistryPath = @"SOFTWARE\pGina3\Plugins\81f8034e-e278-4754-b10c-7066656de5b7";

        /// <summary>
        /// Used as a value name in the ConfigRegistryKeyFilters entry for the plugin key.
        /// </summary>
        public const string CustomerIdRegistryValue = "CustomerKey";
        public const string ForceMfaRegistryValue = "ForceMelroNix";
        public const string HostRegistryValue = "Host";

        /// <summary>
        /// The braces belong to the key name, because AgentVersionHelper appends this string
        /// unchanged to the Uninstall paths.
        /// </summary>
        public const string InstallerProductCode = "{49C49BD8-0460-462F-8DDC-2C65592351BF}";
    }
}

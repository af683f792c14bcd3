/*
 * Gathers settings from the local machine registry, plus the service's run state, into one JSON
 * object keyed by setting name, where each entry holds a description, a display label and a string
 * value. GetConfigurationDetails reads three registry keys in turn, each inside its own try block.
 * It turns raw values into text through ReadRegistryString, which falls back to a per-setting
 * default and maps flag values to "True" or "False". Descriptions and labels come from two static
 * case-insensitive maps that fall back to the key itself, and ExtractConfigurationValue reads one
 * value back out of the object built here.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.ServiceProcess;
using log4net;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace pGina.Service.Impl
{
    /// <summary>
    /// Keeps no state beyond its two constructor arguments, and each call opens and disposes its
    /// own registry keys, so one instance can build the details repeatedly.
    /// </summary>
    public class ConfigurationCollector
    {
        private readonly ILog m_logger;
        /// <summary>
        /// Optional source of the service status text; when it is null or returns blank text, the
        /// status is read from the service control manager instead.
        /// </summary>
        private readonly Func<string> m_getPginaServiceStatus;

        /// <summary>
        /// The logger is required and a null one throws at once, because the read paths log
        /// failures through it without checking; the status delegate may be left null.
        /// </summary>
        public ConfigurationCollector(ILog logger, Func<string> getPginaServiceStatus = null)
        {
            m_logger = logger ?? throw new ArgumentNullException(nameof(logger));
            m_getPginaServiceStatus = getPginaServiceStatus;
        }

        /// <summary>
        /// A section whose key is missing still yields its entries with default values, since
        /// OpenSubKey returns null and ReadRegistryString then returns the default. Only an
        /// exception inside a section ends that section early, leaving out its entries not yet
        /// added, while the other sections and the service status are still filled in.
        /// </summary>
        public JObject GetConfigurationDetails()
        {
            JObject jsonOutput = new JObject();
            string serviceStatus;

            try
            {
                // OpenSubKey opens the key read-only and returns null when it is absent; a using
                // block accepts null, so no check is needed here.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\pGina3"))
                {
                    // Each name in RootDefaults becomes one output entry; a missing or blank value
                    // gives the default paired with it, such as "True" for EnableMotd.
                    foreach (KeyValuePair<string, string> entry in RootDefaults)
                    {
                        string value = ReadRegistryString(key, entry.Key, entry.Value);
                        string description = GetConfigurationDescription(entry.Key);
                        string label = GetConfigurationLabel(entry.Key);
                        jsonOutput[entry.Key] = new JObject
                        {
                            ["description"] = description,
                            ["label"] = label,
                            ["value"] = value
                        };
                    }

                    // Read with isFlag false so a stored number stays as text: a stored "1" stays
                    // "1" minute instead of turning into "True", and a missing value gives an
                    // empty string.
                    string rememberLoginTimeout = ReadRegistryString(key, "RememberLoginTimeout", string.Empty, isFlag: false);
                    jsonOutput["RememberLoginTimeout"] = new JObject
                    {
                        ["description"] = GetConfigurationDescription("RememberLoginTimeout"),
                        ["label"] = GetConfigurationLabel("RememberLoginTimeout"),
                        ["value"] = rememberLoginTimeout
                    };

                    // Stored on the root key under the GUID name rather than under that plugin's
                    // own key, and reported from one bit of a number rather than from text.
                    string domainGatewayAuditEnabled = ReadDomainGatewayAuditValue(key);
                    jsonOutput["81f8034e-e278-4754-b10c-7066656de5b7"] = new JObject
                    {
                        ["description"] = GetConfigurationDescription("81f8034e-e278-4754-b10c-7066656de5b7"),
                        ["label"] = GetConfigurationLabel("81f8034e-e278-4754-b10c-7066656de5b7"),
                        ["value"] = domainGatewayAuditEnabled
                    };
                }
            }
            catch (Exception ex)
            {
                m_logger.ErrorFormat("Error while reading root configuration details: {0}", ex);
            }

            try
            {
                // The output keys carry no section prefix, so all sections share one set of names
                // and a name written by a later section would replace an earlier entry with that
                // name.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\pGina3\\Plugins\\ffd3547a-c950-4ef4-bb0e-b6523965c021"))
                {
                    // Read before the loop but added after it, so it follows the plugin defaults
                    // in the JSON property order.
                    string customMachineName = ReadRegistryString(key, "CustomMachineName", string.Empty);

                    foreach (KeyValuePair<string, string> entry in PluginDefaults)
                    {
                        string value = ReadRegistryString(key, entry.Key, entry.Value);
                        string description = GetConfigurationDescription(entry.Key);
                        string label = GetConfigurationLabel(entry.Key);
                        jsonOutput[entry.Key] = new JObject
                        {
                            ["description"] = description,
                            ["label"] = label,
                            ["value"] = value
                        };
                    }

                    jsonOutput["CustomMachineName"] = new JObject
                    {
                        ["description"] = GetConfigurationDescription("CustomMachineName"),
                        ["label"] = GetConfigurationLabel("CustomMachineName"),
                        ["value"] = customMachineName
                    };
                }
            }
            catch (Exception ex)
            {
                m_logger.ErrorFormat("Error while reading plugin configuration details: {0}", ex);
            }

            // Reads Domain and fetchUsername from the plugin key whose GUID also names the
            // root-level gateway value read above.
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\pGina3\\Plugins\\81f8034e-e278-4754-b10c-7066656de5b7"))
                {
                    string domainValue = ReadRegistryString(key, "Domain", string.Empty);
                    jsonOutput["Domain"] = new JObject
                    {
                        ["description"] = GetConfigurationDescription("Domain"),
                        ["label"] = GetConfigurationLabel("Domain"),
                        ["value"] = domainValue
                    };

                    // Defaults to "False", so a missing or blank value reads as off.
                    string fetchUsernameValue = ReadRegistryString(key, "fetchUsername", "False");
                    jsonOutput["fetchUsername"] = new JObject
                    {
                        ["description"] = GetConfigurationDescription("fetchUsername"),
                        ["label"] = GetConfigurationLabel("fetchUsername"),
                        ["value"] = fetchUsernameValue
                    };
                }
            }
            catch (Exception ex)
            {
                m_logger.ErrorFormat("Error while reading Domain User plugin configuration details: {0}", ex);
            }

            // Read last and outside the registry sections, so this entry is present even when all
            // three sections failed.
            serviceStatus = GetPginaServiceStatusValue();
            jsonOutput["pginaServiceStatus"] = new JObject
            {
                ["description"] = GetConfigurationDescription("pginaServiceStatus"),
                ["label"] = GetConfigurationLabel("pginaServiceStatus"),
                ["value"] = serviceStatus
            };

            return jsonOutput;
        }

        /// <summary>
        /// Falls back to the key itself, so an unknown name still gets a non-empty description; the
        /// lookup ignores case, so "enablemotd" finds the EnableMotd text.
        /// </summary>
        public string GetConfigurationDescription(string key)
        {
            if (!ConfigurationDescriptions.TryGetValue(key, out var description))
                return key;

            return description;
        }

        /// <summary>
        /// Same fallback as descriptions: a key with no label, such as "Foo", is labelled "Foo".
        /// </summary>
        public string GetConfigurationLabel(string key)
        {
            if (!ConfigurationLabels.TryGetValue(key, out var label))
                return key;

            return label;
        }

        /// <summary>
        /// Returns null when the object is null or has no property with that exact name, since
        /// JObject lookup by name is case-sensitive, unlike the maps below. For an entry shaped as
        /// GetConfigurationDetails builds it, returns the inner "value" token, for example "True"
        /// for EnableMotd.
        /// </summary>
        public JToken ExtractConfigurationValue(JObject configurationDetails, string key)
        {
            if (configurationDetails == null || !configurationDetails.TryGetValue(key, out var entry))
                return null;

            if (entry is JObject entryObject && entryObject.TryGetValue("value", out var valueToken))
                return valueToken;

            // An entry that is not an object, or an object without "value", is returned whole so
            // callers can still read plain values.
            return entry;
        }

        /// <summary>
        /// A missing key, a missing value or any failure reports "False", and nothing is logged
        /// here.
        /// </summary>
        private static string ReadDomainGatewayAuditValue(RegistryKey key)
        {
            try
            {
                if (key == null)
                    return "False";

                object value = key.GetValue("81f8034e-e278-4754-b10c-7066656de5b7");
                if (value == null)
                    return "False";

                // Converts a DWORD as read or numeric text such as "12"; text that is not a number
                // throws and lands in the catch.
                int gatewayFlags = Convert.ToInt32(value, CultureInfo.InvariantCulture);
                // Only bit 8 matters: 9 (8+1) gives "True", while 7 (4+2+1) gives "False".
                bool filterEnabled = (gatewayFlags & 8) != 0;
                return filterEnabled ? "True" : "False";
            }
            catch (Exception)
            {
                return "False";
            }
        }

        /// <summary>
        /// Checks run in order: a null key, a missing value or blank text each give the default,
        /// then flags are normalized. For example "1" and "TRUE" give "True", "0" gives "False", "
        /// " gives the default and "abc" comes back unchanged.
        /// </summary>
        private string ReadRegistryString(RegistryKey key, string valueName, string defaultValue, bool isFlag = true)
        {
            try
            {
                if (key == null)
                    return defaultValue;

                object value = key.GetValue(valueName);
                if (value == null)
                    return defaultValue;

                // A REG_DWORD value arrives as an int and becomes decimal text here, so a stored 1
                // reaches the flag comparison as "1".
                string stringValue = value.ToString();
                if (string.IsNullOrWhiteSpace(stringValue))
                    return defaultValue;

                // A setting that is not a flag, such as a timeout of 1 minute, keeps its text.
                if (!isFlag)
                    return stringValue;

                if (string.Equals(stringValue, "true", StringComparison.OrdinalIgnoreCase) || string.Equals(stringValue, "1", StringComparison.OrdinalIgnoreCase))
                    return "True";

                if (string.Equals(stringValue, "false", StringComparison.OrdinalIgnoreCase) || string.Equals(stringValue, "0", StringComparison.OrdinalIgnoreCase))
                    return "False";

                // Text that is neither a known true nor a known false form is passed through
                // rather than replaced by the default.
                return stringValue;
            }
            catch (Exception ex)
            {
                // The failure is logged as a warning with the value name, but the caller still
                // gets the default, so one unreadable value does not end its section.
                m_logger.WarnFormat("Failed to read registry value {0}: {1}", valueName, ex.Message);
                return defaultValue;
            }
        }

        /// <summary>
        /// The delegate's text wins when it is non-blank, normalized so " running " becomes
        /// "RUNNING".
        /// </summary>
        private string GetPginaServiceStatusValue()
        {
            try
            {
                // If the delegate throws, the catch below answers "UNKNOWN" without trying the
                // service controller.
                if (m_getPginaServiceStatus != null)
                {
                    string fromIpc = m_getPginaServiceStatus();
                    if (!string.IsNullOrWhiteSpace(fromIpc))
                        return fromIpc.Trim().ToUpperInvariant();
                }

                // Queries the local service by the name given here; the controller is disposed
                // after one status read.
                using (ServiceController serviceController = new ServiceController("pGina"))
                {
                    // Only Running counts as running; pending, paused and stopped states all
                    // report "STOPPED".
                    return serviceController.Status == ServiceControllerStatus.Running ? "RUNNING" : "STOPPED";
                }
            }
            catch
            {
                // Covers a service that is not installed or cannot be queried, since reading
                // Status throws in those cases.
                return "UNKNOWN";
            }
        }

        /// <summary>
        /// Names read from the root key, each paired with the value used when it is missing or
        /// blank; the comparer only affects lookups, while output keys keep the spelling written
        /// here.
        /// </summary>
        private static readonly Dictionary<string, string> RootDefaults = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["EnableUACMFA"] = "True",
            ["isPasswordlessEnabled"] = "False",
            ["onlyRemoteSession2FA"] = "False",
            ["EnableSharedIdentity"] = "False",
            ["RememberLogin"] = "False",
            ["LastUsernameEnable"] = "True",
            ["ShowResetPasswordOption"] = "True",
            ["EnableRecoveryCodeLogin"] = "True",
            ["CredentialProviderDefaultTile"] = "True",
            ["EnableMotd"] = "True"
        };

        /// <summary>
        /// Same role for the plugin key; ApplicationName defaults to empty text rather than to a
        /// flag.
        /// </summary>
        private static readonly Dictionary<string, string> PluginDefaults = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["UseDeviceName"] = "False",
            ["ApplicationName"] = string.Empty,
            ["Skip2FAIfNotEnabled"] = "True",
            ["Skip2FAIfNotPresent"] = "True",
        };

        /// <summary>
        /// Shown text for each output key; every key GetConfigurationDetails writes has an entry
        /// here, so the key fallback only serves other callers.
        /// </summary>
        private static readonly Dictionary<string, string> ConfigurationDescriptions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["EnableUACMFA"] = "Enables 2FA in UAC prompt",
            ["isPasswordlessEnabled"] = "Enables passwordless login in Windows credential provider",
            ["onlyRemoteSession2FA"] = "Enables 2FA for remote sessions only",
            ["EnableSharedIdentity"] = "Prompts for an associated user when the Windows account is a shared identity",
            ["RememberLogin"] = "Remembers 2FA if enabled for the time period set in the agent. After the time period expires, the user will be asked for 2FA again",
            ["RememberLoginTimeout"] = "When Remember Login is enabled, duration in minutes before the user is prompted for 2FA again",
            ["81f8034e-e278-4754-b10c-7066656de5b7"] = "Enables the Domain Gateway plugin in the authentication gateway stage",
            ["Domain"] = "Domain or host name used by Domain User Login when authenticating domain users",
            ["fetchUsername"] = "When enabled, Domain User Login may derive the username from email-style input before domain authentication",
            ["CredentialProviderDefaultTile"] = "Makes melroNix credential provider tile the default sign-in tile",
            ["EnableMotd"] = "Enables the melroNix message of the day on the login screen",
            ["CustomMachineName"] = "Uses a custom machine name value for melroNix authentication requests",
            ["UseDeviceName"] = "Uses the device name for subsequent 2FA prompts",
            ["ApplicationName"] = "The application name set in melroNix app section",
            ["Skip2FAIfNotEnabled"] = "Skips 2FA if policy is disabled for the app in melroNix",
            ["Skip2FAIfNotPresent"] = "Skips 2FA if user does not exist in melroNix",
            ["LastUsernameEnable"] = "Remembers and displays the last username on the Windows login screen",
            ["ShowResetPasswordOption"] = "Shows the reset password option on the Windows login screen",
            ["EnableRecoveryCodeLogin"] = "Shows Recovery Login on the Windows sign-in screen so an administrator recovery code can be used",
            ["pginaServiceStatus"] = "Current runtime status of pGina service"
        };

        /// <summary>
        /// Short display names for the same twenty keys as the descriptions.
        /// </summary>
        private static readonly Dictionary<string, string> ConfigurationLabels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["EnableUACMFA"] = "Enable MFA for UAC login.",
            ["isPasswordlessEnabled"] = "Enable Passwordless Login",
            ["onlyRemoteSession2FA"] = "2FA on Remote Sessions Only",
            ["EnableSharedIdentity"] = "Enable Shared Identity",
            ["RememberLogin"] = "Remember Login",
            ["RememberLoginTimeout"] = "Remember Login Timeout (minutes)",
            ["81f8034e-e278-4754-b10c-7066656de5b7"] = "Domain Gateway",
            ["Domain"] = "Domain (Domain User Login)",
            ["fetchUsername"] = "Fetch Username From Email",
            ["CredentialProviderDefaultTile"] = "Make melroNix Default Login Tile",
            ["EnableMotd"] = "Enable MOTD",
            ["CustomMachineName"] = "Custom Machine Name",
            ["UseDeviceName"] = "Use Device Name for 2FA",
            ["ApplicationName"] = "Application Name",
            ["Skip2FAIfNotEnabled"] = "2FA is Not Enabled For the User",
            ["Skip2FAIfNotPresent"] = "User is Not Present in melroNix",
            ["LastUsernameEnable"] = "Remember Last Username",
            ["ShowResetPasswordOption"] = "Show Reset Password Option",
            ["EnableRecoveryCodeLogin"] = "Enable Recovery Login",
            ["pginaServiceStatus"] = "pGina Service Status"
        };
    }
}

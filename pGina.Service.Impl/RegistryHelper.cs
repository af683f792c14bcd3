using System;
using log4net;
using Microsoft.Win32;

namespace pGina.Service.Impl
{
    /// <summary>
    /// Helper class for reading pGina registry values.
    /// </summary>
    public static class RegistryHelper
    {
        /// <summary>
        /// Gets the CustomerKey from the pGina plugin registry key.
        /// Path: HKLM\SOFTWARE\pGina3\Plugins\{PluginUuid}\CustomerKey
        /// Falls back to "UnknownCustomer" if not found.
        /// </summary>
        public static string GetCustomerKey(ILog logger)
        {
            // The 64-bit view is tried first, then the WOW6432Node mirror. The first non-blank
            // value wins, and it is trimmed.
            string[] registryPaths = new[]
            {
                @"SOFTWARE\pGina3\Plugins\ffd3547a-c950-4ef4-bb0e-b6523965c021",
                @"SOFTWARE\WOW6432Node\pGina3\Plugins\ffd3547a-c950-4ef4-bb0e-b6523965c021"
            };

            foreach (string registryPath in registryPaths)
            {
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(registryPath))
                    {
                        string customerKey = key?.GetValue("CustomerKey") as string;
                        if (!string.IsNullOrWhiteSpace(customerKey))
                        {
                            return customerKey.Trim();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A read failure on one path is only a warning, and the next path is still
                    // tried.
                    logger?.WarnFormat("Failed to read CustomerKey from registry path '{0}': {1}", registryPath, ex.Message);
                }
            }

            // "UnknownCustomer" is returned when neither path holds a non-blank value.
            return "UnknownCustomer";
        }

        /// <summary>
        /// Gets the Host from the pGina plugin registry key.
        /// Path: HKLM\SOFTWARE\pGina3\Plugins\{PluginUuid}\Host
        /// Falls back to default if not found. Removes trailing slash if present.
        /// </summary>
        public static string GetHost(ILog logger)
        {
            try
            {
                // Unlike GetCustomerKey, only the native registry path is read. There is no
                // WOW6432Node fallback.
                string registryPath = @"SOFTWARE\pGina3\Plugins\ffd3547a-c950-4ef4-bb0e-b6523965c021";
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(registryPath))
                {
                    object hostValue = key?.GetValue("Host");
                    if (hostValue != null && !string.IsNullOrWhiteSpace(hostValue.ToString()))
                    {
                        string host = hostValue.ToString().Trim();
                        // Remove trailing slash if present
                        if (host.EndsWith("/"))
                        {
                            host = host.Substring(0, host.Length - 1);
                        }
                        logger?.DebugFormat("Host read from registry: {0}", host);
                        return host;
                    }
                }
            }
            catch (Exception ex)
            {
                logger?.WarnFormat("Failed to read Host from registry: {0}", ex.Message);
            }

            // Fallback to default
            const string defaultHost = "https://login.vendor.example/moas";
            logger?.DebugFormat("Using default host: {0}", defaultHost);
            return defaultHost;
        }

        public static bool GetForceMfaSetting(ILog logger)
        {
            try
            {
                string registryPath = @"SOFTWARE\pGina3";
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(registryPath))
                {
                    object value = key?.GetValue("ForceMelroNix");

                    if (value != null)
                    {
                        // A DWORD is true when it is non-zero. A string counts only if it parses
                        // as a boolean. Anything else, including "1" as a string, or a missing
                        // key, gives false.
                        if (value is int intValue)
                        {
                            return intValue != 0;
                        }
                        if (bool.TryParse(value.ToString(), out bool boolValue))
                        {
                            return boolValue;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger?.WarnFormat("Failed to read ForceMelroNix value from registry: {0}", ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Gets a custom value from pGina GUI-managed registry.
        /// Path: HKLM\SOFTWARE\pGina3\Plugins\{PluginUuid}\{ValueName}
        /// </summary>
        /// <param name="valueName">Name of the registry value to read</param>
        /// <param name="logger">Logger instance for error reporting</param>
        /// <param name="defaultValue">Default value if reading fails</param>
        /// <returns>String value from registry or default value if not found</returns>
        public static string GetCustomFolderValue(string valueName, ILog logger, string defaultValue = null)
        {
            try
            {
                string registryPath = @"SOFTWARE\pGina3\Plugins\ffd3547a-c950-4ef4-bb0e-b6523965c021";
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(registryPath))
                {
                    // The value is converted with ToString, so a DWORD comes back as its decimal
                    // text.
                    object value = key?.GetValue(valueName);
                    if (value != null && !string.IsNullOrWhiteSpace(value.ToString()))
                    {
                        return value.ToString().Trim();
                    }
                }
            }
            catch (Exception ex)
            {
                logger?.WarnFormat("Failed to read {0} from registry: {1}", valueName, ex.Message);
            }

            return defaultValue;
        }

        /// <summary>
        /// Gets a root level pGina pairs (e.g., LogLocation) rather than plugin-specific settings.
        /// </summary>
        public static string GetRootValue(string valueName, ILog logger, string defaultValue = null)
        {
            try
            {
                string registryPath = @"SOFTWARE\pGina3";
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(registryPath))
                {
                    object value = key?.GetValue(valueName);
                    if (value != null && !string.IsNullOrWhiteSpace(value.ToString()))
                    {
                        return value.ToString().Trim();
                    }
                }
            }
            catch (Exception ex)
            {
                logger?.WarnFormat("Failed to read {0} from root registry: {1}", valueName, ex.Message);
            }

            return defaultValue;
        }

        /// <summary>
        /// When false, legacy on-prem servers do not freeze audit send.
        /// Default when unset: true.
        /// </summary>
        public static bool GetEnableAuditSendEligibilityGate(ILog logger)
        {
            try
            {
                string registryPath = @"SOFTWARE\pGina3\Plugins\ffd3547a-c950-4ef4-bb0e-b6523965c021";
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(registryPath))
                {
                    object value = key?.GetValue("EnableAuditSendEligibilityGate");
                    // A missing value means the gate is on. Unparseable strings and read errors
                    // also fall through to on.
                    if (value == null)
                    {
                        return true;
                    }
                    // REG_DWORD / REG_QWORD: non-zero = gate on, 0 = gate off.
                    if (value is int intValue)
                    {
                        return intValue != 0;
                    }
                    if (value is long longValue)
                    {
                        return longValue != 0L;
                    }
                    // REG_SZ values are accepted as "true"/"false" or numbers.
                    if (bool.TryParse(value.ToString(), out bool boolValue))
                    {
                        return boolValue;
                    }
                    // Numeric strings are checked after the boolean parse. For example, "0" turns
                    // the gate off and "5" turns it on.
                    if (int.TryParse(value.ToString(), out int parsedValue))
                    {
                        return parsedValue != 0;
                    }
                }
            }
            catch (Exception ex)
            {
                logger?.WarnFormat("Failed to read {0} from registry: {1}", "EnableAuditSendEligibilityGate", ex.Message);
            }

            return true;
        }
    }
}

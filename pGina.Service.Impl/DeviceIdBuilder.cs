/*
 * Produces one device identifier per process: a GUID read from a machine-wide registry value, or
 * written there once. The GUID is cached in a static field so later calls skip the registry.
 * BuildDeterministicDeviceId checks the cache, then calls GetOrCreatePersistedDeviceId under a
 * lock. That method tries the 64-bit registry view first, then the process's default view. If both
 * fail, it falls back to a fresh GUID that lives only in memory. A stored value that does not
 * parse as a GUID is replaced with a new one.
 */
using System;
using System.Security.Cryptography;
using log4net;
using Microsoft.Win32;

namespace pGina.Service.Impl
{
    public class DeviceIdBuilder
    {
        private readonly ILog m_logger;
        private readonly DeviceInfoCollector m_deviceInfoCollector;
        /// <summary>
        /// Static, so the lock and the cache are shared by every instance in the process rather
        /// than held per builder.
        /// </summary>
        private static readonly object s_deviceIdCacheLock = new object();
        private static string s_cachedDeviceId;
        private const string DeviceIdentityRegistryPath = @"SOFTWARE\melroNix\DeviceIdentity";
        private const string DeviceIdentityValueName = "DeviceId";

        public DeviceIdBuilder(ILog logger, DeviceInfoCollector deviceInfoCollector)
        {
            m_logger = logger ?? throw new ArgumentNullException(nameof(logger));
            m_deviceInfoCollector = deviceInfoCollector ?? throw new ArgumentNullException(nameof(deviceInfoCollector));
        }

        public string BuildDeterministicDeviceId()
        {
            // Unlocked fast path; the repeated check inside the lock stops two threads that both
            // saw an empty cache from each storing a different GUID.
            if (!string.IsNullOrWhiteSpace(s_cachedDeviceId))
            {
                return s_cachedDeviceId;
            }

            lock (s_deviceIdCacheLock)
            {
                if (!string.IsNullOrWhiteSpace(s_cachedDeviceId))
                {
                    return s_cachedDeviceId;
                }

                // A transient GUID is cached here too, so the registry is not retried for the rest
                // of the process.
                s_cachedDeviceId = GetOrCreatePersistedDeviceId();
                return s_cachedDeviceId;
            }
        }

        private string GetOrCreatePersistedDeviceId()
        {
            try
            {
                // Registry64 reaches the 64-bit hive even from a 32-bit process, so both bitnesses
                // read and write the same value.
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = baseKey.CreateSubKey(DeviceIdentityRegistryPath, RegistryKeyPermissionCheck.ReadWriteSubTree))
                {
                    if (key == null)
                    {
                        return CreateTransientDeviceId("Unable to open or create device identity registry key.");
                    }

                    object existing = key.GetValue(DeviceIdentityValueName);
                    string existingValue = existing?.ToString();

                    if (!string.IsNullOrWhiteSpace(existingValue) &&
                        Guid.TryParse(existingValue, out Guid parsed))
                    {
                        // Formatting with "D" normalizes the stored text, for example braces or
                        // uppercase digits, to lowercase hyphenated form for callers; the registry
                        // value itself is left as stored.
                        return parsed.ToString("D");
                    }

                    string newDeviceId = Guid.NewGuid().ToString("D");
                    key.SetValue(DeviceIdentityValueName, newDeviceId, RegistryValueKind.String);
                    return newDeviceId;
                }
            }
            catch (Exception ex)
            {
                // Logs and falls through to the second attempt instead of returning.
                m_logger.WarnFormat("Unable to read/create persistent device ID from 64-bit registry view: {0}", ex.Message);
            }

            try
            {
                // Uses the process's default registry view, which for a 32-bit process on 64-bit
                // Windows may be the redirected location.
                using (RegistryKey fallbackKey = Registry.LocalMachine.CreateSubKey(DeviceIdentityRegistryPath))
                {
                    if (fallbackKey == null)
                    {
                        return CreateTransientDeviceId("Unable to open or create fallback device identity registry key.");
                    }

                    object existing = fallbackKey.GetValue(DeviceIdentityValueName);
                    string existingValue = existing?.ToString();

                    if (!string.IsNullOrWhiteSpace(existingValue) &&
                        Guid.TryParse(existingValue, out Guid parsed))
                    {
                        return parsed.ToString("D");
                    }

                    string newDeviceId = Guid.NewGuid().ToString("D");
                    fallbackKey.SetValue(DeviceIdentityValueName, newDeviceId, RegistryValueKind.String);
                    return newDeviceId;
                }
            }
            catch (Exception ex)
            {
                m_logger.WarnFormat("Unable to read/create persistent device ID from fallback registry access: {0}", ex.Message);
                // An exception in the second attempt ends here with a transient ID.
                return CreateTransientDeviceId("Device ID registry access failed in all modes.");
            }
        }

        private string CreateTransientDeviceId(string reason)
        {
            m_logger.WarnFormat("{0} Using transient in-memory device ID.", reason);
            return Guid.NewGuid().ToString("D");
        }
    }
}

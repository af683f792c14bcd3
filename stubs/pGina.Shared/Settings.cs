// Stand-in for the plugin host's shared library: a plugin's settings in the registry.
using System;
using Microsoft.Win32;

namespace pGina.Shared.Settings
{
    /// <summary>
    /// Reads a plugin's settings from HKLM\SOFTWARE\pGina3\Plugins\{guid}.
    /// </summary>
    public class pGinaDynamicSettings
    {
        private readonly string m_keyPath;

        public pGinaDynamicSettings(Guid pluginId)
        {
            m_keyPath = @"SOFTWARE\pGina3\Plugins\" + pluginId.ToString("D").ToLowerInvariant();
        }

        /// <summary>
        /// Returns the value's text, or null when the key or value is absent.
        /// </summary>
        public string GetSetting(string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(m_keyPath))
            {
                return key?.GetValue(name)?.ToString();
            }
        }
    }
}

/*
 * Picks the agent version string for install audits by trying several sources in turn and
 * returning the first one that is not blank. Each source is read through a private helper that
 * catches its own exceptions, logs a warning and returns null. A failing or empty source therefore
 * falls through to the next one. The assembly version of this class is the last real source, and
 * the literal "unknown" is the final fallback.
 */
using System;
using System.Diagnostics;
using System.IO;
using log4net;
using Microsoft.Win32;

namespace pGina.Service.Impl
{
    /// <summary>
    /// Resolves the installed melroNix agent version in a consistent manner
    /// for install audit publishing.
    /// </summary>
    public class AgentVersionHelper
    {
        private readonly ILog m_logger;

        public AgentVersionHelper(ILog logger)
        {
            // Rejecting a null logger here lets both helpers call m_logger inside their catch
            // blocks without checking it.
            m_logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Best-effort agent version resolver.
        /// Order: Uninstall DisplayVersion -> service exe version -> current assembly version -> "unknown".
        /// </summary>
        public string GetAgentVersion()
        {
            var version = GetVersionFromUninstallRegistry();
            // IsNullOrWhiteSpace treats an empty or blank DisplayVersion as missing, so the search
            // moves on to the executable.
            if (!string.IsNullOrWhiteSpace(version))
            {
                return version;
            }

            version = GetVersionFromServiceExecutable();
            if (!string.IsNullOrWhiteSpace(version))
            {
                return version;
            }

            try
            {
                // AssemblyName.Version can be null, which the ?. and ?? turn into "unknown"; the
                // catch covers any reflection failure.
                return typeof(AgentVersionHelper).Assembly.GetName().Version?.ToString() ?? "unknown";
            }
            catch
            {
                return "unknown";
            }
        }

        private string GetVersionFromUninstallRegistry()
        {
            // The 64-bit view is checked first, so it wins when both views hold the key;
            // WOW6432Node is where 32-bit installers register on 64-bit Windows.
            string[] uninstallRoots =
            {
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
            };

            foreach (var root in uninstallRoots)
            {
                // For example, the first root plus the braced product code gives a path ending in
                // "...\Uninstall\{product code}", opened under HKLM.
                var productKeyPath = $"{root}\\{AuditConfiguration.InstallerProductCode}";
                try
                {
                    // OpenSubKey returns null when the key is absent, so key?. yields null and the
                    // loop goes on to the next root.
                    using (var key = Registry.LocalMachine.OpenSubKey(productKeyPath))
                    {
                        var displayVersion = key?.GetValue("DisplayVersion") as string;
                        if (!string.IsNullOrWhiteSpace(displayVersion))
                        {
                            return displayVersion;
                        }
                    }
                }
                catch (Exception ex)
                {
                    m_logger.WarnFormat("Unable to read DisplayVersion from {0}: {1}", productKeyPath, ex.Message);
                }
            }

            return null;
        }

        private string GetVersionFromServiceExecutable()
        {
            try
            {
                // The path is built from the fixed installer root, not from the location of the
                // running process.
                var serviceExePath = Path.Combine(AuditConfiguration.InstallerRootPath, "pGina.Service.ServiceHost.exe");
                if (File.Exists(serviceExePath))
                {
                    var info = FileVersionInfo.GetVersionInfo(serviceExePath);
                    // ProductVersion is preferred, and FileVersion is used only when
                    // ProductVersion is blank or the file has no product version.
                    if (!string.IsNullOrWhiteSpace(info.ProductVersion))
                    {
                        return info.ProductVersion;
                    }

                    if (!string.IsNullOrWhiteSpace(info.FileVersion))
                    {
                        return info.FileVersion;
                    }
                }
            }
            catch (Exception ex)
            {
                m_logger.WarnFormat("Unable to read version from service executable: {0}", ex.Message);
            }

            return null;
        }
    }
}

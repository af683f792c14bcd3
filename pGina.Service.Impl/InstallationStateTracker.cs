/*
 * Detects and clears file-based installation state: an upgrade flag, an uninstall flag and a
 * first-install marker, all at paths supplied by AuditConfiguration. Each public method catches
 * its own exceptions and logs them. A failed check therefore reports false, and a failed clear
 * does nothing beyond logging. IsFirstInstallation is a test-and-set: it creates the marker when
 * it is missing, so only the first call after setup, or after RemoveInstallationMarker, returns
 * true. Clearing either flag also removes the flag's folder once the folder is left empty.
 */
using System;
using System.IO;
using log4net;

namespace pGina.Service.Impl
{
    public class InstallationStateTracker
    {
        private readonly ILog m_logger;
        
        public InstallationStateTracker(ILog logger)
        {
            // Every method logs without a null check, so a null logger is rejected at
            // construction.
            m_logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }
        
        /// <summary>
        /// Returns true whenever the flag file exists, even if reading it fails; its content is
        /// only logged and never compared, so an empty file also counts. It returns false when the
        /// file is missing or when resolving or probing the path throws.
        /// </summary>
        public bool IsUpgradeRequested()
        {
            try
            {
                // Use machine-specific config folder for upgrade flag
                string upgradeFlagPath = GetUpgradeFlagFilePath();
                m_logger.InfoFormat("=== IsUpgradeRequested() - Upgrade Detection Check ===");
                m_logger.InfoFormat("Upgrade flag path: {0}", upgradeFlagPath);
                
                // Used only for logging. For a root path GetDirectoryName returns null, and
                // Directory.Exists(null) returns false rather than throwing.
                string dirPath = Path.GetDirectoryName(upgradeFlagPath);
                bool dirExists = Directory.Exists(dirPath);
                bool fileExists = File.Exists(upgradeFlagPath);
                
                m_logger.InfoFormat("Parent directory exists: {0} ({1})", dirExists, dirPath);
                m_logger.InfoFormat("Upgrade marker file exists: {0}", fileExists);
                
                if (fileExists)
                {
                    // Log details about the found file
                    try
                    {
                        var fileInfo = new FileInfo(upgradeFlagPath);
                        // The content is read solely for the log; a read failure is caught just
                        // below and still yields true.
                        string flagContent = File.ReadAllText(upgradeFlagPath);
                        m_logger.InfoFormat("UPGRADE MARKER FOUND - Upgrade scenario detected!");
                        m_logger.InfoFormat("   File size: {0} bytes", fileInfo.Length);
                        m_logger.InfoFormat("   Created: {0}", fileInfo.CreationTime);
                        m_logger.InfoFormat("   Modified: {0}", fileInfo.LastWriteTime);
                        m_logger.InfoFormat("   Content: '{0}'", flagContent.Trim());
                        return true;
                    }
                    catch (Exception readEx)
                    {
                        m_logger.WarnFormat("Could not read upgrade flag file content: {0}", readEx.Message);
                        // File exists but unreadable - still treat as upgrade flag (fail-safe)
                        return true;
                    }
                }
                
                m_logger.Info("Upgrade marker not found - This is NOT an upgrade scenario.");
                if (!dirExists)
                {
                    m_logger.InfoFormat("   Parent directory also doesn't exist: {0}", dirPath);
                }
                return false;
            }
            catch (Exception ex)
            {
                // The outer catch makes any failure to locate or probe the flag count as no
                // upgrade.
                m_logger.ErrorFormat("ERROR while checking upgrade flag: {0}", ex);
                m_logger.ErrorFormat("Stack trace: {0}", ex.StackTrace);
                return false;
            }
        }
        
        /// <summary>
        /// Unlike the upgrade check, an unreadable flag does not decide the result. The return
        /// value comes from a separate File.Exists call after the logging.
        /// </summary>
        public bool IsUninstallRequested()
        {
            try
            {
                // Use machine-specific config folder for uninstall flag
                string uninstallFlagPath = GetUninstallFlagFilePath();
                m_logger.InfoFormat("=== IsUninstallRequested() check ===");
                m_logger.InfoFormat("Flag path: {0}", uninstallFlagPath);
                m_logger.InfoFormat("Directory exists: {0}", Directory.Exists(Path.GetDirectoryName(uninstallFlagPath)));
                m_logger.InfoFormat("File exists: {0}", File.Exists(uninstallFlagPath));
                
                if (File.Exists(uninstallFlagPath))
                {
                    try
                    {
                        string flagContent = File.ReadAllText(uninstallFlagPath);
                        m_logger.InfoFormat("Flag file content: '{0}'", flagContent);
                    }
                    catch (Exception readEx)
                    {
                        m_logger.WarnFormat("Could not read flag file content: {0}", readEx.Message);
                    }
                }
                
                // This is a second existence check, so a file removed after the first check makes
                // the method return false.
                return File.Exists(uninstallFlagPath);
            }
            catch (Exception ex)
            {
                m_logger.ErrorFormat("Error while checking uninstall flag: {0}", ex);
                m_logger.ErrorFormat("Stack trace: {0}", ex.StackTrace);
                return false;
            }
        }
        
        /// <summary>
        /// Example: on a machine with no marker, the first call writes the current UTC time in
        /// round-trip "o" format to the marker and returns true. A second call then finds the file
        /// and returns false. If creating the folder or writing the file throws, the method returns
        /// false, and the next call tries again.
        /// </summary>
        public bool IsFirstInstallation()
        {
            try
            {
                // Marker path never changes - always in the same location
                string markerPath = AuditConfiguration.GetInstallMarkerFilePath();
                
                // The marker's content is never read; only its existence matters here.
                if (File.Exists(markerPath))
                {
                    // Marker exists = NOT first install (includes both reinstall and upgrade)
                    return false;
                }
                
                // Marker doesn't exist = TRUE first install
                string folderPath = @"C:\Program Files\melroNixCredProviderInstaller";
                // Create marker folder (Directory.CreateDirectory is safe - doesn't throw if exists)
                Directory.CreateDirectory(folderPath);
                
                // Create the marker file with current timestamp (this is the FIRST install marker)
                File.WriteAllText(markerPath, DateTime.UtcNow.ToString("o"));
                // From here on the marker exists on disk, so later calls take the early return
                // above until RemoveInstallationMarker deletes it.
                return true;
            }
            catch (Exception ex)
            {
                // An error reports "not first install" rather than propagating.
                m_logger.ErrorFormat("Error while checking installation marker: {0}", ex);
                return false;
            }
        }

        /// <summary>
        /// Logs the flag's metadata and then delegates the deletion. DeleteFileIfExists swallows
        /// its own errors, so a failed delete shows up only as the "still exists" error logged
        /// after it.
        /// </summary>
        public void ClearUpgradeFlag()
        {
            try
            {
                // Use machine-specific config folder for upgrade flag
                string upgradeFlagPath = GetUpgradeFlagFilePath();
                
                m_logger.InfoFormat("=== ClearUpgradeFlag() - Cleaning up upgrade marker ===");
                m_logger.InfoFormat("Upgrade flag path: {0}", upgradeFlagPath);
                
                if (File.Exists(upgradeFlagPath))
                {
                    // Log flag removal for tracking/debugging
                    var fileInfo = new FileInfo(upgradeFlagPath);
                    m_logger.InfoFormat("Upgrade marker exists - preparing to delete:");
                    m_logger.InfoFormat("   File size: {0} bytes", fileInfo.Length);
                    m_logger.InfoFormat("   Created: {0}", fileInfo.CreationTime);
                    m_logger.InfoFormat("   Modified: {0}", fileInfo.LastWriteTime);
                    
                    // Passing true lets the helper remove the flag's folder, but only if nothing
                    // else is left in it.
                    DeleteFileIfExists(upgradeFlagPath, "upgrade flag", tryDeleteParentDirectory: true);
                    
                    // Verify deletion succeeded
                    if (File.Exists(upgradeFlagPath))
                    {
                        // Reached when the helper's delete failed; the helper has already logged
                        // why.
                        m_logger.Error("ERROR: Upgrade marker still exists after deletion attempt!");
                    }
                    else
                    {
                        m_logger.Info("Upgrade marker successfully deleted and verified.");
                    }
                }
                else
                {
                    m_logger.Info("Upgrade marker already absent (may have been deleted previously).");
                }
            }
            catch (Exception ex)
            {
                m_logger.WarnFormat("Failed to clear upgrade flag: {0}", ex);
                m_logger.WarnFormat("Stack trace: {0}", ex.StackTrace);
            }
        }

        /// <summary>
        /// Unlike ClearUpgradeFlag, this neither logs beforehand nor checks afterwards; a missing
        /// flag file is a silent no-op.
        /// </summary>
        public void ClearUninstallFlag()
        {
            try
            {
                string uninstallFlagPath = GetUninstallFlagFilePath();
                DeleteFileIfExists(uninstallFlagPath, "uninstall flag", tryDeleteParentDirectory: true);
            }
            catch (Exception ex)
            {
                m_logger.WarnFormat("Failed to clear uninstall flag: {0}", ex);
            }
        }

        /// <summary>
        /// Deletes only the marker file and leaves its folder in place. After this, the next
        /// IsFirstInstallation call returns true again and recreates the marker.
        /// UnauthorizedAccessException does not derive from IOException, so the two get separate
        /// handlers ahead of the general one, and all three only log.
        /// </summary>
        public void RemoveInstallationMarker()
        {
            try
            {
                string markerPath = AuditConfiguration.GetInstallMarkerFilePath();
                
                m_logger.InfoFormat("=== RemoveInstallationMarker() called ===");
                m_logger.InfoFormat("Marker path: {0}", markerPath);
                // This existence check of a fixed folder under Program Files feeds only the log
                // line.
                m_logger.InfoFormat("Directory exists: {0}", Directory.Exists(@"C:\Program Files\melroNixCredProviderInstaller"));
                m_logger.InfoFormat("File exists: {0}", File.Exists(markerPath));
                
                if (File.Exists(markerPath))
                {
                    var fileInfo = new FileInfo(markerPath);
                    // The metadata is read before the delete, because FileInfo.Length throws
                    // FileNotFoundException once the file is gone.
                    m_logger.InfoFormat("File size: {0} bytes, Created: {1}, Modified: {2}", 
                        fileInfo.Length, fileInfo.CreationTime, fileInfo.LastWriteTime);
                    
                    // Delete the marker file to indicate uninstallation
                    File.Delete(markerPath);
                    
                    // Verify deletion
                    if (File.Exists(markerPath))
                    {
                        m_logger.Error("ERROR: File still exists after deletion attempt!");
                    }
                    else
                    {
                        m_logger.Info("Installation marker successfully removed and verified.");
                    }
                }
                else
                {
                    m_logger.Info("Installation marker not found (may have already been removed or never existed).");
                }
            }
            catch (UnauthorizedAccessException uaEx)
            {
                // All three handlers only log, so callers cannot tell a failed removal from a
                // successful one.
                m_logger.ErrorFormat("Permission denied while removing installation marker: {0}", uaEx);
                m_logger.ErrorFormat("Stack trace: {0}", uaEx.StackTrace);
            }
            catch (IOException ioEx)
            {
                m_logger.ErrorFormat("IO error while removing installation marker: {0}", ioEx);
                m_logger.ErrorFormat("Stack trace: {0}", ioEx.StackTrace);
            }
            catch (Exception ex)
            {
                m_logger.ErrorFormat("Error while removing installation marker: {0}", ex);
                m_logger.ErrorFormat("Stack trace: {0}", ex.StackTrace);
            }
        }
        
        /// <summary>
        /// Gets the upgrade flag file path from AuditConfiguration (machine-specific config folder)
        /// </summary>
        private string GetUpgradeFlagFilePath()
        {
            return AuditConfiguration.GetUpgradeFlagFilePath();
        }
        
        /// <summary>
        /// Gets the uninstall flag file path from AuditConfiguration (machine-specific config folder)
        /// </summary>
        private string GetUninstallFlagFilePath()
        {
            return AuditConfiguration.GetUninstallFlagFilePath();
        }
        
        /// <summary>
        /// Helper method to delete a file if it exists, with optional parent directory cleanup
        /// </summary>
        private void DeleteFileIfExists(string path, string description, bool tryDeleteParentDirectory)
        {
            // A null or blank path is ignored without logging.
            if (string.IsNullOrWhiteSpace(path))
                return;
                
            try
            {
                // If the file is already absent, nothing is logged and the parent folder is left
                // alone. The folder is only considered after a successful delete.
                if (File.Exists(path))
                {
                    File.Delete(path);
                    m_logger.InfoFormat("Deleted {0} file: {1}", description, path);
                    
                    // Try to delete parent directory if empty and requested
                    if (tryDeleteParentDirectory)
                    {
                        string parentDir = Path.GetDirectoryName(path);
                        // TryDeleteDirectoryIfEmpty catches its own errors, so a folder that
                        // cannot be removed never triggers the delete-failure warning below.
                        TryDeleteDirectoryIfEmpty(parentDir, description);
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, not the stack trace.
                m_logger.WarnFormat("Failed to delete {0} file ({1}): {2}", description, path, ex.Message);
            }
        }
        
        /// <summary>
        /// Helper method to delete a directory if it's empty (no files or subdirectories)
        /// </summary>
        private void TryDeleteDirectoryIfEmpty(string directoryPath, string description)
        {
            // A missing or blank folder path returns early without logging.
            if (string.IsNullOrWhiteSpace(directoryPath) || !Directory.Exists(directoryPath))
                return;
                
            try
            {
                // Only delete if directory is completely empty
                if (Directory.GetFiles(directoryPath).Length == 0 && 
                    Directory.GetDirectories(directoryPath).Length == 0)
                {
                    // A non-recursive Delete throws IOException if an entry appears between the
                    // emptiness check and this call. The catch below logs that at debug level.
                    Directory.Delete(directoryPath);
                    m_logger.InfoFormat("Deleted empty {0} directory: {1}", description, directoryPath);
                }
            }
            catch (Exception dirEx)
            {
                // Not critical - just log at debug level (not a warning)
                m_logger.DebugFormat("Could not delete {0} directory ({1}): {2}", description, directoryPath, dirEx.Message);
            }
        }
    }
}

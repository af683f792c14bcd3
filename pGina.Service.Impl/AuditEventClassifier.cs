/*
 * Reports whether an audit event type names an installation-lifecycle event, ignoring case: either
 * the generic installation_audit type or the success or failure of an install, upgrade or
 * uninstall. Null, empty or whitespace input gives false, as does any other type name.
 */
using System;

namespace pGina.Service.Impl
{
    internal static class AuditEventClassifier
    {
        public static bool IsInstallationEventType(string eventType)
        {
            if (string.IsNullOrWhiteSpace(eventType))
            {
                return false;
            }

            if (string.Equals(eventType, "installation_audit", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return string.Equals(eventType, "INSTALLATION_SUCCESS", StringComparison.OrdinalIgnoreCase)
                || string.Equals(eventType, "INSTALLATION_FAILURE", StringComparison.OrdinalIgnoreCase)
                || string.Equals(eventType, "UPGRADE_SUCCESS", StringComparison.OrdinalIgnoreCase)
                || string.Equals(eventType, "UPGRADE_FAILURE", StringComparison.OrdinalIgnoreCase)
                || string.Equals(eventType, "UNINSTALLATION_SUCCESS", StringComparison.OrdinalIgnoreCase)
                || string.Equals(eventType, "UNINSTALLATION_FAILURE", StringComparison.OrdinalIgnoreCase);
        }
    }
}

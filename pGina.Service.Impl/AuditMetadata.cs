/*
 * A plain settable container for one audit event's type, description, status, reason, display
 * message, normalized installation status and configured flag, with no logic.
 */
using Newtonsoft.Json.Linq;

namespace pGina.Service.Impl
{
    /// <summary>
    /// Holds audit event metadata.
    /// </summary>
    public class AuditMetadata
    {
        public string EventType { get; set; }
        public string EventDescription { get; set; }
        public string AuditStatus { get; set; }
        public string Reason { get; set; }
        public string DisplayMessage { get; set; }
        public string NormalizedInstallationStatus { get; set; }
        public bool IsConfigured { get; set; }
    }
}

namespace pGina.Service.Impl
{
    /// <summary>
    /// Whether audits may be POSTed, as decided from the upstream settings version.
    /// </summary>
    public enum AuditSendEligibility
    {
        Unknown,
        Eligible,
        BlockedLegacyOnPrem
    }
}

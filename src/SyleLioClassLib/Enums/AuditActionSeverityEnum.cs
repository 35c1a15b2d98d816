namespace SyleLioClassLib.Enums
{
    /// <summary>The severity of a trace audit row ([PartnerUserAudit].[Severity]); Trace: the debug level (AuditSeverity.Debug).</summary>
    public enum AuditActionSeverityEnum : short
    {
        Trace = 2
    }
}

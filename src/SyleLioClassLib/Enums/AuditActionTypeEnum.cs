namespace SyleLioClassLib.Enums
{
    /// <summary>The kind of a trace audit row ([PartnerUserAudit].[Type]); Trace: a row the system writes (AuditType.System).</summary>
    public enum AuditActionTypeEnum : short
    {
        Trace = 0
    }
}

namespace SyleLioClassLib.Constants
{
    /// <summary>Severity of an audit row ([PartnerUserAudit].[Severity]).</summary>
    public enum AuditSeverity : short
    {
        Success = 0,
        Info = 1,
        Information = Info,
        Informational = Info,
        Debug = 2,
        debug = Debug,
        Warning = 3,
        Attention = 4,
        Medium = 5,
        Error = 6,
        error = Error,
        High = 7,
        Severe = 8
    }
}

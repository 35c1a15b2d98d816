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

    /// <summary>Who an audit row is about ([PartnerUserAudit].[Type]).</summary>
    public enum AuditType : short
    {
        System = 0,
        PartnerUser = 1,
        Administrator = 2,
        SuperAdmin = 3,
        ServerFunction = 4,
        QueueWriter = 5,
        Transaction = 6
    }

    public static class AuditEnumExtensions
    {
        public static int Id(this AuditSeverity severity) => (int)severity;
        public static int Id(this AuditType type) => (int)type;
    }
}

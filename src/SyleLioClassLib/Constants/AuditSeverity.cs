namespace SyleLioClassLib.Constants
{
    /// <summary>Severity of an audit row ([PartnerUserAudit].[Severity]).</summary>
    public enum AuditSeverity : short
    {
        /// <summary>No severity filter (the audit trail's "all").</summary>
        All = -1,
        Success = 0,
        Info = 1,
        InfoLow = Info,
        Low = Info,
        Normal = Info,
        AUDIT_SEVERITY_INFO = Info,
        Information = Info,
        Informational = Info,
        Debug = 2,
        debug = Debug,
        Warning = 3,
        Attention = 4,
        Medium = 5,
        Error = 6,
        error = Error,
        Exception = Error,
        AUDIT_SEVERITY_ERROR = Error,
        High = 7,
        Severe = 8,
        Critical = Severe,
        // the SSO site's names (syslog levels) for the same scale
        LOG_INFO = Info,
        INFORMATIONAL = Info,
        LOG_WARNING = Warning,
        LOG_NOTICE = Attention,
        ERROR = Error,
        LOG_ERR = Error,
        Major = High,
        LOG_CRIT = High,
        GENERAL_ALERT = Severe,
        Emergency = Severe,
        // the SAML pages' names
        Verbose = Debug,
        WARNING = Warning,
        Notice = Attention,
        CRITICAL = Severe,
        // the portal's names: an item an admin must act on, errors that stop a job
        ActionRequired = High,
        CriticalError = Severe,
        Fatal = Severe,
        AS_ERROR = Error,
        AS_WARNING = Warning
    }
}

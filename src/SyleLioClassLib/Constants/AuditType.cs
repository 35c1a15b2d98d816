namespace SyleLioClassLib.Constants
{
    /// <summary>Who an audit row is about ([PartnerUserAudit].[Type]).</summary>
    public enum AuditType : short
    {
        /// <summary>No type filter (the audit trail's "all").</summary>
        All = -1,
        System = 0,
        PartnerUser = 1,
        Administrator = 2,
        SuperAdmin = 3,
        ServerFunction = 4,
        QueueWriter = 5,
        Transaction = 6,
        // the SSO site's names of the same kinds
        SyleLioGeneric = System,
        SystemTrace = System,
        Auth = PartnerUser,
        Partner = PartnerUser,
        Administration = Administrator,
        Operation = ServerFunction,
        SystemUse = System
    }
}

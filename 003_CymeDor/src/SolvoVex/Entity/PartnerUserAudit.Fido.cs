namespace SolvoVex.Entity
{
    public partial class PartnerUserAudit
    {
        /// <summary>Audit types the FIDO UAF service records.</summary>
        public enum AuditType
        {
            Info = 1,
            Failure = 2
        }

        public enum AuditSeverity
        {
            Information = 1,
            Error = 3
        }
    }
}

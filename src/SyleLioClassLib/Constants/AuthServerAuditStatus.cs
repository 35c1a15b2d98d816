namespace SyleLioClassLib.Constants
{
    /// <summary>
    /// The outcome filter of the audit trail: All, Success ([ResultCode] 0) or Failure (any other
    /// code); the audit page takes the Id from its query string (Status).
    /// </summary>
    public sealed class AuthServerAuditStatus
    {
        public int Id { get; }
        public string Name { get; }

        private AuthServerAuditStatus(int id, string name)
        {
            Id = id;
            Name = name;
        }

        public override string ToString()
        {
            return Name;
        }

        public static readonly AuthServerAuditStatus All = new AuthServerAuditStatus(-1, "All");
        public static readonly AuthServerAuditStatus Success = new AuthServerAuditStatus(0, "Success");
        public static readonly AuthServerAuditStatus Failure = new AuthServerAuditStatus(1, "Failure");
    }
}

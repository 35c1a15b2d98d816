namespace SyleLioClassLib.Enums
{
    // Enums only the SOAP doors of the 008 site (AuthServerAPISOA, PribeRio, DalriTra,
    // EventLogSyncServiceLib) name.

    /// <summary>ErrorCode of a call that went through (AuditResultCode.Success).</summary>
    public enum AuthServerApiErrorCodes
    {
        NoError = 0
    }
}

namespace SyleLioClassLib.Enums
{
    // Enums only the SOAP doors of the 008 site (AuthServerAPISOA, PribeRio, DalriTra,
    // EventLogSyncServiceLib) name.

    /// <summary>Phone OS of a software client token (DalriTra AddU2FUser passes it as the token's OTP type).</summary>
    public enum OsTypeEnum
    {
        Android = 0,
        iOS = 1
    }
}

namespace SyleLioClassLib.Enums
{
    // Enums only the SOAP doors of the 008 site (AuthServerAPISOA, PribeRio, DalriTra,
    // EventLogSyncServiceLib) name.

    /// <summary>What AddU2FUser enrols; the values are EnrollUser's options (0 user, 1 token, 2 both).</summary>
    public enum AddU2FUserRequestTypeEnum
    {
        NoOption = 0,
        AddClientWithSoftwareDevice = 1,
        AddClient = 2
    }
}

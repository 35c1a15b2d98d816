namespace SyleLioClassLib.Enums
{
    // Enums only the SOAP doors of the 008 site (AuthServerAPISOA, PribeRio, DalriTra,
    // EventLogSyncServiceLib) name.

    /// <summary>A push request's delivery method, as SendPushMessage numbers it (0 SMS question, 2 app push, 4 voice call).</summary>
    public enum ECommunicationTransport
    {
        SMS = 0,
        Email = 1,
        FirebaseCloudMessaging = 2,
        Voice = 4
    }
}

namespace SyleLioClassLib.Enums
{
    /// <summary>How a notification or one-time code reaches the user.</summary>
    public enum NotificationTransportEnum : short
    {
        NotificationSMS = 0,
        NotificationEmail = 1,
        VoiceCall = 2,
        NotificationPush = 3,
        IVR_CALL = VoiceCall
    }
}

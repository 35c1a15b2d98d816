namespace SyleLioClassLib.Enums
{
    /// <summary>How a notification or one-time code reaches the user ([NotificationTemplate].[NotificationType]).</summary>
    public enum NotificationTransportEnum : short
    {
        NotificationSMS = 0,
        SMS = NotificationSMS,
        Sms = NotificationSMS,
        NotificationEmail = 1,
        EMAIL = NotificationEmail,
        Email = NotificationEmail,
        VoiceCall = 2,
        IVR_CALL = VoiceCall,
        IVR = VoiceCall,
        Voice = VoiceCall,
        NotificationPush = 3
    }
}

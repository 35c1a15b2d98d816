namespace SyleLioClassLib.Enums
{
    /// <summary>
    /// How a push request reaches the user, as AuthServerApi.SendPushMessage numbers it: 0 a question
    /// by SMS, 2 a push to the phone's app, 4 a voice call that asks for a key. The sign-in pages name
    /// each channel in several ways; those names are aliases of one value.
    /// </summary>
    public enum SendPushMessageDeliveryMethod : short
    {
        Sms = 0,
        SMSPush = Sms,
        PushSms = Sms,
        // every phone can answer the SMS question
        All = Sms,
        Push = 2,
        TapAuth = Push,
        TapAuthPush = Push,
        MobileApp = Push,
        PushApp = Push,
        Voice = 4,
        VoicePush = Voice,
        LandLine = Voice,
        PushVoice = Voice,
        // the portal login's names: the app's push, the SMS question, the voice call
        AUTOMATIC = Push,
        SMS_PUSH = Sms,
        VOICE = Voice
    }
}

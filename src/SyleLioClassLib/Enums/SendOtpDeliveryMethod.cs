namespace SyleLioClassLib.Enums
{
    /// <summary>How AuthServerApi.SendOtp delivers a one-time code (the numbers of DeliveryMethodEnum).</summary>
    public enum SendOtpDeliveryMethod : short
    {
        Sms = DeliveryMethodEnum.DeliverySms,
        EMail = DeliveryMethodEnum.DeliveryEmail,
        Email = EMail,
        Voice = DeliveryMethodEnum.DeliveryPhoneCall,
        VoiceCall = Voice,
        // the help desk user view's name of a test call
        Call = Voice,
        // the portal login's names
        TEXT_MESSAGE = Sms,
        EMAIL = EMail,
        VOICE = Voice
    }
}

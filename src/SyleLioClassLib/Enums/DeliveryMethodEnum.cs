namespace SyleLioClassLib.Enums
{
    /// <summary>How SendOtp delivers a code (the "delivery" request field).</summary>
    public enum DeliveryMethodEnum : short
    {
        DeliverySms = 0,
        DeliveryEmail = 1,
        DeliveryPhoneCall = 2,
        Sms = DeliverySms,
        Email = DeliveryEmail,
        PushQrCode = 3,
        WearableDevice = 4
    }
}

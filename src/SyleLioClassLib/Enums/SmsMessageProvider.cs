namespace SyleLioClassLib.Enums
{
    /// <summary>A tenant's SMS / voice gateway ([Partner].[SMS Gateway Provider]; the numbers of 003's SmsGatewayProvider).</summary>
    public enum SmsMessageProvider : short
    {
        None = -1,
        Cellit = 0,
        Twilio = 2
    }
}

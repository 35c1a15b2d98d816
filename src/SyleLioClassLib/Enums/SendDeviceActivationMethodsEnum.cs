/*
 * Numbers the channel a token activation is sent by: e-mail or SMS.
 */
namespace SyleLioClassLib.Enums
{
    public enum SendDeviceActivationMethodsEnum
    {
        Email = 0,
        Sms = 1
    }
}

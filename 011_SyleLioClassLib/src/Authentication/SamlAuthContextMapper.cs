using SyleLioClassLib.Constants;
using SyleLioClassLib.Enums;

namespace SyleLioClassLib.Authentication
{
    /// <summary>
    /// Names the authentication methods of a sign-in as RFC 8176 "amr" values, for the SAML
    /// AuthnContext and the OIDC / EAM tokens 009 issues.
    /// </summary>
    public static class SamlAuthContextMapper
    {
        /// <summary>The amr of a code typed from this kind of token.</summary>
        public static string ResolveChannelAmr(DeviceTypesEnum deviceType)
        {
            // no delivery channel: the code comes from the token itself
            return ResolveChannelAmr(deviceType, null, null);
        }

        /// <summary>
        /// The amr of a second factor: a push request by its delivery channel (SMS "sms", voice call
        /// "tel", the phone's app "swk" when the user has a provisioned app token, else "mfa"), or a
        /// code from the token ("hwk" for a security key, "otp" for any other).
        /// </summary>
        public static string ResolveChannelAmr(DeviceTypesEnum deviceType, MobileUsage mobileUsage, SendPushMessageDeliveryMethod? deliveryMethod)
        {
            // a push request: its channel decides
            if (deliveryMethod.HasValue)
            {
                if (deliveryMethod.Value == SendPushMessageDeliveryMethod.Sms)
                {
                    return "sms";
                }
                if (deliveryMethod.Value == SendPushMessageDeliveryMethod.Voice)
                {
                    return "tel";
                }
                // the app answers with the key it was provisioned with
                if (mobileUsage != null)
                {
                    return "swk";
                }
                return "mfa";
            }

            // a security key proves possession of hardware
            if (deviceType == DeviceTypesEnum.FidoU2fHid)
            {
                return "hwk";
            }
            return "otp";
        }
    }
}

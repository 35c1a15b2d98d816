using System;
using System.Linq;
using SyleLioClassLib.Enums;

namespace SyleLioClassLib.Extensions
{
    /// <summary>
    /// Reads a tenant's list of second-factor delivery methods ([Partner].[Radius Client IP List], as
    /// the portal's client page writes it: comma-separated SENDSMS, SENDEMAIL, SENDVOICE,
    /// PUSHSMSQUESTION, PUSHAPP, PUSHVOICE, or NONE).
    /// </summary>
    public static class SendOTPDeliveryMethodsExtensions
    {
        /// <summary>True when the list allows sending a one-time code by this method.</summary>
        public static bool IsSendOtpDeliveryMethodAllowed(this string[] allowedMethods, SendOtpDeliveryMethod method)
        {
            // the list's name of the method
            string name;
            switch (method)
            {
                case SendOtpDeliveryMethod.Sms:
                    name = "SENDSMS";
                    break;
                case SendOtpDeliveryMethod.Email:
                    name = "SENDEMAIL";
                    break;
                default:
                    name = "SENDVOICE";
                    break;
            }
            return IsInList(allowedMethods, name);
        }

        /// <summary>True when the list allows a push request by this method.</summary>
        public static bool IsPushDeliveryMethodAllowed(this string[] allowedMethods, SendPushMessageDeliveryMethod method)
        {
            // the list's name of the method
            string name;
            switch (method)
            {
                case SendPushMessageDeliveryMethod.Sms:
                    name = "PUSHSMSQUESTION";
                    break;
                case SendPushMessageDeliveryMethod.Push:
                    name = "PUSHAPP";
                    break;
                default:
                    name = "PUSHVOICE";
                    break;
            }
            return IsInList(allowedMethods, name);
        }

        private static bool IsInList(string[] allowedMethods, string name)
        {
            // no list allows nothing; names are compared without blanks and case
            if (allowedMethods == null)
            {
                return false;
            }
            return allowedMethods.Any(m => m != null && m.Trim().Equals(name, StringComparison.OrdinalIgnoreCase));
        }
    }
}

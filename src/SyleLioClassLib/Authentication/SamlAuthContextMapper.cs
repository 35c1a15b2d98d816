using System;
using System.Collections.Generic;
using System.Linq;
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
        /// <summary>The attribute value that stands for the sign-in's amr list in a SAML app's attribute pairs.</summary>
        private const string AmrPlaceholder = "_amr";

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

        /// <summary>
        /// The amr list of a sign-in (RFC 8176): each recorded method once, trimmed and lower-cased, in the order
        /// used, with "mfa" added when more than one method was used.
        /// </summary>
        public static IReadOnlyList<string> ResolveAmr(List<string> authMethods)
        {
            List<string> amr = new List<string>();

            // each method once
            foreach (string method in authMethods ?? new List<string>())
            {
                string value = (method ?? string.Empty).Trim().ToLowerInvariant();
                if (value.Length > 0 && !amr.Contains(value))
                {
                    amr.Add(value);
                }
            }

            // two methods or more make a multi-factor sign-in
            if (amr.Count(method => method != "mfa") > 1 && !amr.Contains("mfa"))
            {
                amr.Add("mfa");
            }
            return amr;
        }

        /// <summary>
        /// The SAML authentication context class of an amr list: REFEDS MFA for a multi-factor sign-in, password over
        /// a protected transport for a password alone, else unspecified.
        /// </summary>
        public static string ResolveAcr(IReadOnlyList<string> amr)
        {
            // a multi-factor sign-in
            if (amr != null && amr.Contains("mfa"))
            {
                return "https://refeds.org/profile/mfa";
            }

            // the password alone
            if (amr != null && amr.Count == 1 && amr[0] == "pwd")
            {
                return "urn:oasis:names:tc:SAML:2.0:ac:classes:PasswordProtectedTransport";
            }
            return "urn:oasis:names:tc:SAML:2.0:ac:classes:unspecified";
        }

        /// <summary>True when a SAML app's attribute value is the amr placeholder ("_amr", case ignored).</summary>
        public static bool IsAmrPlaceholderValue(string value)
        {
            return string.Equals((value ?? string.Empty).Trim(), AmrPlaceholder, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The acr of an OIDC sign-in: the client's acr for a multi-factor or a single-factor sign-in (amr with or
        /// without "mfa"; the SAML context class when the client sets none). Unless the client overrides the
        /// request, the first of the request's acr_values that the sign-in meets is taken instead: the acr it
        /// earned, or the single-factor acr, which a multi-factor sign-in meets too.
        /// </summary>
        public static string ResolveOidcAcr(IReadOnlyList<string> amr, string acrValues, bool overrideRequestAcr, string acrMultiFactor, string acrSingleFactor)
        {
            // the acr the sign-in earned by the client's settings
            bool multiFactor = amr != null && amr.Contains("mfa");
            string earnedAcr = multiFactor ? acrMultiFactor : acrSingleFactor;
            if (string.IsNullOrWhiteSpace(earnedAcr))
            {
                earnedAcr = ResolveAcr(amr);
            }
            if (overrideRequestAcr || string.IsNullOrWhiteSpace(acrValues))
            {
                return earnedAcr;
            }

            // the first requested value the sign-in meets
            foreach (string requested in acrValues.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (requested == earnedAcr || (multiFactor && requested == acrSingleFactor))
                {
                    return requested;
                }
            }
            return earnedAcr;
        }

        /// <summary>
        /// The acr Entra expects of an external authentication method for the method used: "knowledge" for
        /// something known (pwd, pin, kba), "possessionorinherence" for anything held or biometric.
        /// </summary>
        public static string ResolveEamAcr(string amr)
        {
            string method = (amr ?? string.Empty).Trim().ToLowerInvariant();
            if (method == "pwd" || method == "pin" || method == "kba")
            {
                return "knowledge";
            }
            return "possessionorinherence";
        }
    }
}

/*
 * Bundles every value an ADFS MFA-adapter configuration file is built from into one object. The
 * constructor takes all 29 values in a fixed order and copies each into a get-only property, so
 * none of them can be reassigned after construction. Nothing here validates the input: nulls,
 * empty strings and zero or negative day counts pass through as given.
 */
using SyleLioClassLib.Constants;

namespace SyleLioClassLib.Services.ADFS
{
    /// <summary>The values an ADFS MFA-adapter configuration file is built from (adfsconfiguration.aspx).</summary>
    public class ADFSConfigurationFileCreateCommand
    {
        /// <summary>
        /// Many neighbouring parameters share a type, e.g. the eight bools from allowSms to
        /// syleLioUseVerifyMethod. Positional callers must keep exactly this order, because
        /// swapping two of them still compiles.
        /// </summary>
        public ADFSConfigurationFileCreateCommand(string authServerUrl, string loginName, string loginKey, bool traceOn, string secureCookieName,
            string doNotShowCookieName, bool syleLioUseUpn, int sessionDays, int doNotShowDays, bool waitForPushResponse, string genericErrorResponseText,
            bool allowSms, bool allowEmail, bool allowCall, bool allowOtp, bool allowPushApp, bool allowPushSms, bool allowPushVoice,
            bool syleLioUseVerifyMethod, string pushAppName, string pushAuthenticationReason, string rmdDnsText, string rmdDnsButtonText,
            string rememberMyDeviceText, string doNotShowAgainText, string supportText, string noValidAuthenticationMethodsText,
            AutoStartMethod autoStartMethod, AuthenticationMode authenticationMode)
        {
            // Each assignment targets a get-only auto-property, which C# allows only in a
            // constructor. Changing a value later therefore means building a new command.
            AuthServerUrl = authServerUrl;
            LoginName = loginName;
            LoginKey = loginKey;
            TraceOn = traceOn;
            SecureCookieName = secureCookieName;
            DoNotShowCookieName = doNotShowCookieName;
            SyleLioUseUpn = syleLioUseUpn;
            // sessionDays and doNotShowDays are adjacent ints, so a swap between them goes
            // unnoticed by the compiler.
            SessionDays = sessionDays;
            DoNotShowDays = doNotShowDays;
            WaitForPushResponse = waitForPushResponse;
            GenericErrorResponseText = genericErrorResponseText;
            AllowSms = allowSms;
            AllowEmail = allowEmail;
            AllowCall = allowCall;
            AllowOtp = allowOtp;
            AllowPushApp = allowPushApp;
            AllowPushSms = allowPushSms;
            AllowPushVoice = allowPushVoice;
            SyleLioUseVerifyMethod = syleLioUseVerifyMethod;
            PushAppName = pushAppName;
            PushAuthenticationReason = pushAuthenticationReason;
            // rmdDnsText and rmdDnsButtonText land in the underscore-named properties, matching
            // the names ADFSConfigurationFile uses.
            RMD_DNSText = rmdDnsText;
            RMD_DNSButtonText = rmdDnsButtonText;
            RememberMyDeviceText = rememberMyDeviceText;
            DoNotShowAgainText = doNotShowAgainText;
            SupportText = supportText;
            NoValidAuthenticationMethodsText = noValidAuthenticationMethodsText;
            // Both enum-typed values are stored as given, with no check.
            AutoStartMethod = autoStartMethod;
            AuthenticationMode = authenticationMode;
        }

        public string AuthServerUrl { get; }
        public string LoginName { get; }
        public string LoginKey { get; }
        public bool TraceOn { get; }
        public string SecureCookieName { get; }
        public string DoNotShowCookieName { get; }
        public bool SyleLioUseUpn { get; }
        public int SessionDays { get; }
        public int DoNotShowDays { get; }
        public bool WaitForPushResponse { get; }
        public string GenericErrorResponseText { get; }
        public bool AllowSms { get; }
        public bool AllowEmail { get; }
        public bool AllowCall { get; }
        public bool AllowOtp { get; }
        public bool AllowPushApp { get; }
        public bool AllowPushSms { get; }
        public bool AllowPushVoice { get; }
        public bool SyleLioUseVerifyMethod { get; }
        public string PushAppName { get; }
        public string PushAuthenticationReason { get; }
        public string RMD_DNSText { get; }
        public string RMD_DNSButtonText { get; }
        public string RememberMyDeviceText { get; }
        public string DoNotShowAgainText { get; }
        public string SupportText { get; }
        public string NoValidAuthenticationMethodsText { get; }
        /// <summary>
        /// These have the same names and types as ADFSConfigurationFile's properties, so the two
        /// can be matched member by member.
        /// </summary>
        public AutoStartMethod AutoStartMethod { get; }
        public AuthenticationMode AuthenticationMode { get; }
    }
}

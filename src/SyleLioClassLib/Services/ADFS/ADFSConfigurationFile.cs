/*
 * Holds an ADFS MFA-adapter configuration file's settings as typed, settable values, with the
 * file's whole text in FullText. Apart from FullText it has the same properties, with the same
 * names and types, as ADFSConfigurationFileCreateCommand, whose values build such a file. This
 * lets values move between the two by name.
 */
using SyleLioClassLib.Constants;

namespace SyleLioClassLib.Services.ADFS
{
    /// <summary>An ADFS MFA-adapter configuration file as read back by ADFSConfigurationFileService.Load.</summary>
    public class ADFSConfigurationFile
    {
        public string AuthServerUrl { get; set; }
        public string LoginName { get; set; }
        public string LoginKey { get; set; }
        public bool TraceOn { get; set; }
        public string SecureCookieName { get; set; }
        public string DoNotShowCookieName { get; set; }
        public bool SyleLioUseUpn { get; set; }
        /// <summary>
        /// These are plain ints with no range check here, so zero or negative day counts pass
        /// through unchanged.
        /// </summary>
        public int SessionDays { get; set; }
        public int DoNotShowDays { get; set; }
        public bool WaitForPushResponse { get; set; }
        public string GenericErrorResponseText { get; set; }
        /// <summary>
        /// The Allow flags are independent of each other; nothing in this class requires at least
        /// one of them to be true.
        /// </summary>
        public bool AllowSms { get; set; }
        public bool AllowEmail { get; set; }
        public bool AllowCall { get; set; }
        public bool AllowOtp { get; set; }
        public bool AllowPushApp { get; set; }
        public bool AllowPushSms { get; set; }
        public bool AllowPushVoice { get; set; }
        public bool SyleLioUseVerifyMethod { get; set; }
        public string PushAppName { get; set; }
        public string PushAuthenticationReason { get; set; }
        /// <summary>
        /// These names match the command's RMD_DNSText and RMD_DNSButtonText exactly and are kept
        /// as they stand.
        /// </summary>
        public string RMD_DNSText { get; set; }
        public string RMD_DNSButtonText { get; set; }
        public string RememberMyDeviceText { get; set; }
        public string DoNotShowAgainText { get; set; }
        public string SupportText { get; set; }
        public string NoValidAuthenticationMethodsText { get; set; }

        /// <summary>Null when the file names no known method.</summary>
        public AutoStartMethod AutoStartMethod { get; set; }

        public AuthenticationMode AuthenticationMode { get; set; }

        /// <summary>The whole text of the file.</summary>
        public string FullText { get; set; }
    }
}

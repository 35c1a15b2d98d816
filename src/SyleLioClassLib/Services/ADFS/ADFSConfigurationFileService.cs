/*
 * Turns an ADFSConfigurationFileCreateCommand into the text of a key/value configuration file, and
 * parses such a file back into an ADFSConfigurationFile. Generate writes a leading '#' comment and
 * then one line per setting through KeyValueConfigurationText.AppendSetting. Load hands the stream
 * to KeyValueConfigurationText.Read and pulls each setting out by the same key. The two methods
 * share nothing but the key strings, so a key renamed or added in one must be matched in the
 * other, or Load silently gets the empty, false or 0 default.
 */
using System.IO;
using System.Text;
using SyleLioClassLib.Constants;

namespace SyleLioClassLib.Services.ADFS
{
    /// <summary>
    /// Builds and reads the configuration file of the ADFS MFA adapter: the API address and key
    /// the adapter signs its calls with, the second factors it offers and its page texts, one
    /// "name=value" setting a line.
    /// </summary>
    public class ADFSConfigurationFileService
    {
        /// <summary>The file text for the values of the command.</summary>
        public string Generate(ADFSConfigurationFileCreateCommand command)
        {
            // Lines end in a bare '\n'; Read splits on both '\r\n' and '\n', so a file edited on
            // Windows still loads.
            StringBuilder text = new StringBuilder();
            // Read files this line under Comments, not among the settings, so it never collides
            // with a key.
            KeyValueConfigurationText.AppendComment(text, "SyleLio ID ADFS MFA adapter configuration");

            // Where the adapter calls and the key it signs with.
            KeyValueConfigurationText.AppendSetting(text, "AuthServerUrl", command.AuthServerUrl);
            KeyValueConfigurationText.AppendSetting(text, "LoginName", command.LoginName);
            KeyValueConfigurationText.AppendSetting(text, "LoginKey", command.LoginKey);
            // Booleans are written as lowercase 'true' or 'false', which GetBool reads back
            // case-insensitively; any other text would load as false.
            KeyValueConfigurationText.AppendSetting(text, "TraceOn", command.TraceOn);
            // The keys UseUpn and UseVerifyMethod differ from their member names; Load maps them
            // back to SyleLioUseUpn and SyleLioUseVerifyMethod.
            KeyValueConfigurationText.AppendSetting(text, "UseUpn", command.SyleLioUseUpn);
            KeyValueConfigurationText.AppendSetting(text, "UseVerifyMethod", command.SyleLioUseVerifyMethod);
            KeyValueConfigurationText.AppendSetting(text, "WaitForPushResponse", command.WaitForPushResponse);
            // Written through Id() and read back by casting the parsed number to
            // AuthenticationMode, so Id() must yield that enum's numeric value for the setting to
            // round-trip; an unparsable value loads as 0.
            KeyValueConfigurationText.AppendSetting(text, "AuthenticationMode", command.AuthenticationMode.Id());
            // A null method is written as an empty value, and on load that empty string is what
            // FindByCode receives.
            KeyValueConfigurationText.AppendSetting(text, "AutoStartMethod", command.AutoStartMethod != null ? command.AutoStartMethod.Code : string.Empty);

            // The second factors the adapter offers.
            KeyValueConfigurationText.AppendSetting(text, "AllowSms", command.AllowSms);
            KeyValueConfigurationText.AppendSetting(text, "AllowEmail", command.AllowEmail);
            KeyValueConfigurationText.AppendSetting(text, "AllowCall", command.AllowCall);
            KeyValueConfigurationText.AppendSetting(text, "AllowOtp", command.AllowOtp);
            KeyValueConfigurationText.AppendSetting(text, "AllowPushApp", command.AllowPushApp);
            KeyValueConfigurationText.AppendSetting(text, "AllowPushSms", command.AllowPushSms);
            KeyValueConfigurationText.AppendSetting(text, "AllowPushVoice", command.AllowPushVoice);
            KeyValueConfigurationText.AppendSetting(text, "PushAppName", command.PushAppName);
            KeyValueConfigurationText.AppendSetting(text, "PushAuthenticationReason", command.PushAuthenticationReason);

            // The remembered-device cookies and the texts of the adapter's pages.
            KeyValueConfigurationText.AppendSetting(text, "SecureCookieName", command.SecureCookieName);
            KeyValueConfigurationText.AppendSetting(text, "DoNotShowCookieName", command.DoNotShowCookieName);
            // Day counts go through invariant-culture conversion on both sides; a missing or
            // non-numeric value loads as 0.
            KeyValueConfigurationText.AppendSetting(text, "SessionDays", command.SessionDays);
            KeyValueConfigurationText.AppendSetting(text, "DoNotShowDays", command.DoNotShowDays);
            // Read trims every value and AppendSetting turns line breaks into spaces, so page
            // texts lose leading and trailing blanks and any line breaks on a round trip.
            KeyValueConfigurationText.AppendSetting(text, "GenericErrorResponseText", command.GenericErrorResponseText);
            KeyValueConfigurationText.AppendSetting(text, "RMD_DNSText", command.RMD_DNSText);
            KeyValueConfigurationText.AppendSetting(text, "RMD_DNSButtonText", command.RMD_DNSButtonText);
            KeyValueConfigurationText.AppendSetting(text, "RememberMyDeviceText", command.RememberMyDeviceText);
            KeyValueConfigurationText.AppendSetting(text, "DoNotShowAgainText", command.DoNotShowAgainText);
            KeyValueConfigurationText.AppendSetting(text, "SupportText", command.SupportText);
            KeyValueConfigurationText.AppendSetting(text, "NoValidAuthenticationMethodsText", command.NoValidAuthenticationMethodsText);
            return text.ToString();
        }

        /// <summary>Reads a file that Generate wrote (an uploaded one, to edit it).</summary>
        public ADFSConfigurationFile Load(Stream stream)
        {
            // Read consumes the stream to its end and disposes its StreamReader, which also closes
            // the stream, so the caller cannot rewind and reuse it. Keys match case-insensitively,
            // and a repeated key keeps its last value.
            KeyValueConfigurationText text = KeyValueConfigurationText.Read(stream);

            // Each setting goes back to the member it was written from.
            return new ADFSConfigurationFile
            {
                AuthServerUrl = text.GetString("AuthServerUrl"),
                LoginName = text.GetString("LoginName"),
                LoginKey = text.GetString("LoginKey"),
                TraceOn = text.GetBool("TraceOn"),
                SyleLioUseUpn = text.GetBool("UseUpn"),
                SyleLioUseVerifyMethod = text.GetBool("UseVerifyMethod"),
                WaitForPushResponse = text.GetBool("WaitForPushResponse"),
                AuthenticationMode = (AuthenticationMode)text.GetInt("AuthenticationMode"),
                AutoStartMethod = AutoStartMethod.FindByCode(text.GetString("AutoStartMethod")),
                AllowSms = text.GetBool("AllowSms"),
                AllowEmail = text.GetBool("AllowEmail"),
                AllowCall = text.GetBool("AllowCall"),
                AllowOtp = text.GetBool("AllowOtp"),
                AllowPushApp = text.GetBool("AllowPushApp"),
                AllowPushSms = text.GetBool("AllowPushSms"),
                AllowPushVoice = text.GetBool("AllowPushVoice"),
                PushAppName = text.GetString("PushAppName"),
                PushAuthenticationReason = text.GetString("PushAuthenticationReason"),
                SecureCookieName = text.GetString("SecureCookieName"),
                DoNotShowCookieName = text.GetString("DoNotShowCookieName"),
                SessionDays = text.GetInt("SessionDays"),
                DoNotShowDays = text.GetInt("DoNotShowDays"),
                GenericErrorResponseText = text.GetString("GenericErrorResponseText"),
                RMD_DNSText = text.GetString("RMD_DNSText"),
                RMD_DNSButtonText = text.GetString("RMD_DNSButtonText"),
                RememberMyDeviceText = text.GetString("RememberMyDeviceText"),
                DoNotShowAgainText = text.GetString("DoNotShowAgainText"),
                SupportText = text.GetString("SupportText"),
                NoValidAuthenticationMethodsText = text.GetString("NoValidAuthenticationMethodsText"),
                FullText = text.FullText
            };
        }
    }
}

using System.IO;
using System.Text;
using SyleLioClassLib.Constants;

namespace SyleLioClassLib.Services.PAM
{
    /// <summary>
    /// Builds and reads the configuration file of the Linux PAM module (pam_sylelioid.conf): the
    /// API server and key the module signs its calls with, how the user proves the second factor
    /// (passcode by SMS / e-mail / call, push), the proxy and the prompts, one "name=value"
    /// setting a line.
    /// </summary>
    public class PAMConfigurationFileService
    {
        /// <summary>The file text for the values of the command; with IncludeComments each setting is explained.</summary>
        public string Generate(PAMConfigurationFileCreateCommand command)
        {
            StringBuilder text = new StringBuilder();
            OneTimePasscodeType passcodeType = OneTimePasscodeType.Find(command.OneTimePasscodeTypeId);

            // The API server and the key of the tenant.
            AppendSetting(text, command, "host", command.Host, "API server host name");
            AppendSetting(text, command, "port", command.Port, "API server port");
            AppendSetting(text, command, "path", command.Path, "path of the MFA API on the server");
            AppendSetting(text, command, "ca_cert_file", command.CACertFilePath, "CA bundle that verifies the server's TLS certificate");
            AppendSetting(text, command, "account", command.LoginName, "API key account (key identifier)");
            AppendSetting(text, command, "password", command.LoginKey, "API key password (key token)");

            // How the user signs in.
            AppendSetting(text, command, "auth_mode", command.AuthenticationMode, "auth_mode_1fa, auth_mode_2fa or auth_mode_1fa_2fa");
            AppendSetting(text, command, "first_factor_password_mode", command.FirstFactorPasswordMode, "prompt_pass, try_first_pass or use_first_pass");
            AppendSetting(text, command, "send_otp", command.SendOneTimePasscode, "send a one-time passcode to the user");
            AppendSetting(text, command, "otp_type", passcodeType != null ? passcodeType.Code : string.Empty, "sms, email or voice");
            AppendSetting(text, command, "allow_push", command.AllowPushNotification, "offer a push to the mobile app");
            AppendSetting(text, command, "push_app_name", command.PushAppName, "application name the push shows");
            AppendSetting(text, command, "push_reason", command.PushReason, "reason the push shows");
            AppendSetting(text, command, "echo_code", command.DisplayEchoVerificationCode, "echo the typed verification code");
            AppendSetting(text, command, "password_prompt", command.PasswordPrompt, "prompt for the password");
            AppendSetting(text, command, "otp_prompt", command.OtpPrompt, "prompt for the one-time passcode");
            AppendSetting(text, command, "push_prompt", command.PushPrompt, "prompt while the push is pending");

            // The proxy between the module and the server, and tracing.
            AppendSetting(text, command, "proxy_host", command.ProxyServer, "HTTP proxy host (empty: none)");
            AppendSetting(text, command, "proxy_port", command.ProxyPort, "HTTP proxy port");
            AppendSetting(text, command, "proxy_user", command.ProxyUsername, "HTTP proxy user");
            AppendSetting(text, command, "proxy_password", command.ProxyPassword, "HTTP proxy password");
            AppendSetting(text, command, "debug", command.EnableDebug, "write debug lines to the system log");
            return text.ToString();
        }

        /// <summary>Reads a file that Generate wrote (an uploaded one, to edit it).</summary>
        public PAMConfigurationFile Load(Stream stream)
        {
            KeyValueConfigurationText text = KeyValueConfigurationText.Read(stream);
            OneTimePasscodeType passcodeType = OneTimePasscodeType.FindByCode(text.GetString("otp_type"));

            // Each setting goes back to the member it was written from.
            return new PAMConfigurationFile
            {
                Host = text.GetString("host"),
                Port = text.GetInt("port"),
                Path = text.GetString("path"),
                CACertFilePath = text.GetString("ca_cert_file"),
                LoginName = text.GetString("account"),
                LoginKey = text.GetString("password"),
                SendOneTimePasscode = text.GetBool("send_otp"),
                OneTimePasscodeTypeId = passcodeType != null ? passcodeType.Id : 0,
                AllowPushNotification = text.GetBool("allow_push"),
                PushAppName = text.GetString("push_app_name"),
                PushReason = text.GetString("push_reason"),
                DisplayEchoVerificationCode = text.GetBool("echo_code"),
                ProxyServer = text.GetString("proxy_host"),
                ProxyPort = text.GetInt("proxy_port"),
                ProxyUsername = text.GetString("proxy_user"),
                ProxyPassword = text.GetString("proxy_password"),
                EnableDebug = text.GetBool("debug"),
                Comments = text.Comments,
                FullText = text.FullText
            };
        }

        /// <summary>One setting, preceded by its explanation when the command asks for comments.</summary>
        private static void AppendSetting(StringBuilder text, PAMConfigurationFileCreateCommand command, string name, object value, string comment)
        {
            if (command.IncludeComments)
            {
                KeyValueConfigurationText.AppendComment(text, comment);
            }
            KeyValueConfigurationText.AppendSetting(text, name, value);
        }
    }
}

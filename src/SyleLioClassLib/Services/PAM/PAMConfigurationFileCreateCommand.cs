/*
 * Carries every value that PAMConfigurationFileService.Generate writes into the PAM module's
 * configuration file. The constructor copies its 23 arguments one for one into get-only
 * properties, so a command can't change once it is built. No argument is checked: a null text or
 * an out-of-range port reaches Generate as it was passed.
 */
namespace SyleLioClassLib.Services.PAM
{
    /// <summary>The values a Linux PAM module configuration file is built from (pamconfiguration.aspx).</summary>
    public class PAMConfigurationFileCreateCommand
    {
        /// <summary>
        /// Path comes before port here but after it in Generate's output, and many text parameters
        /// sit side by side, so swapping two of them (host and path, say) still compiles.
        /// </summary>
        public PAMConfigurationFileCreateCommand(string host, string path, int port, string loginName, string loginKey, string caCertFilePath,
            bool sendOneTimePasscode, int oneTimePasscodeTypeId, bool allowPushNotification, bool enableDebug, bool includeComments,
            bool displayEchoVerificationCode, string pushAppName, string pushReason, string proxyServer, int proxyPort, string proxyUsername,
            string proxyPassword, string authenticationMode, string firstFactorPasswordMode, string passwordPrompt, string otpPrompt, string pushPrompt)
        {
            Host = host;
            Path = path;
            Port = port;
            LoginName = loginName;
            LoginKey = loginKey;
            CACertFilePath = caCertFilePath;
            SendOneTimePasscode = sendOneTimePasscode;
            // Generate looks this id up with OneTimePasscodeType.Find; an id with no match, such
            // as 0, leaves otp_type empty.
            OneTimePasscodeTypeId = oneTimePasscodeTypeId;
            AllowPushNotification = allowPushNotification;
            EnableDebug = enableDebug;
            // This only decides whether Generate writes an explanation line before each setting.
            // It isn't a setting itself, so reading a file back can't recover it.
            IncludeComments = includeComments;
            DisplayEchoVerificationCode = displayEchoVerificationCode;
            PushAppName = pushAppName;
            PushReason = pushReason;
            ProxyServer = proxyServer;
            ProxyPort = proxyPort;
            ProxyUsername = proxyUsername;
            ProxyPassword = proxyPassword;
            // The mode, the first-factor mode and the three prompts are written by Generate, but
            // PAMConfigurationFile has no members for them, so Load doesn't return them.
            AuthenticationMode = authenticationMode;
            FirstFactorPasswordMode = firstFactorPasswordMode;
            PasswordPrompt = passwordPrompt;
            OtpPrompt = otpPrompt;
            PushPrompt = pushPrompt;
        }

        public string Host { get; }
        public string Path { get; }
        public int Port { get; }
        public string LoginName { get; }
        /// <summary>
        /// Generate writes this as the "password" setting, next to LoginName as "account".
        /// </summary>
        public string LoginKey { get; }
        public string CACertFilePath { get; }
        public bool SendOneTimePasscode { get; }

        /// <summary>OneTimePasscodeType.Id; 0 when no passcode is sent.</summary>
        public int OneTimePasscodeTypeId { get; }

        public bool AllowPushNotification { get; }
        public bool EnableDebug { get; }
        public bool IncludeComments { get; }
        public bool DisplayEchoVerificationCode { get; }
        public string PushAppName { get; }
        public string PushReason { get; }
        public string ProxyServer { get; }
        public int ProxyPort { get; }
        public string ProxyUsername { get; }
        public string ProxyPassword { get; }

        /// <summary>auth_mode_1fa, auth_mode_2fa or auth_mode_1fa_2fa.</summary>
        public string AuthenticationMode { get; }

        /// <summary>prompt_pass, try_first_pass or use_first_pass.</summary>
        public string FirstFactorPasswordMode { get; }

        public string PasswordPrompt { get; }
        public string OtpPrompt { get; }
        public string PushPrompt { get; }
    }
}

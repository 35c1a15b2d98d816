namespace SyleLioClassLib.Services.PAM
{
    /// <summary>A PAM module configuration file as read back by PAMConfigurationFileService.Load.</summary>
    public class PAMConfigurationFile
    {
        public string Host { get; set; }
        public int Port { get; set; }
        public string Path { get; set; }
        public string LoginName { get; set; }
        public string LoginKey { get; set; }
        public string CACertFilePath { get; set; }
        public bool SendOneTimePasscode { get; set; }

        /// <summary>OneTimePasscodeType.Id; 0 when no passcode is sent.</summary>
        public int OneTimePasscodeTypeId { get; set; }

        public bool AllowPushNotification { get; set; }
        public string PushAppName { get; set; }
        public string PushReason { get; set; }
        public string ProxyServer { get; set; }
        public int ProxyPort { get; set; }
        public string ProxyUsername { get; set; }
        public string ProxyPassword { get; set; }
        public bool DisplayEchoVerificationCode { get; set; }
        public bool EnableDebug { get; set; }

        /// <summary>The file's comment lines; empty when it has none.</summary>
        public string Comments { get; set; }

        /// <summary>The whole text of the file.</summary>
        public string FullText { get; set; }
    }
}

namespace SyleLioClassLib.Configuration
{
    public static partial class SyleLioConfiguration
    {
        /// <summary>Sender of the mails the SOAP doors send (appSetting System.DefaultFromEmailAddress).</summary>
        public static string DefaultFromEmailAddress
        {
            get
            {
                return GetAppSetting("System.DefaultFromEmailAddress");
            }
        }
    }
}

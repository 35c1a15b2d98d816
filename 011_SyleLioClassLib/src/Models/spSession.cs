using System;
using SyleLioClassLib.Database;

namespace SyleLioClassLib.Models
{
    /// <summary>A signed-in portal session, kept in the ASP.NET session under SESSION_CONST.</summary>
    [Serializable]
    public class spSession
    {
        public const string SESSION_CONST = "spSession";

        public TablePartnerUser CurrentUser { get; set; }
        public string IpAddress { get; set; }
        public string DomainName { get; set; }
        public bool OtpValidated { get; set; }
        public bool PasswordChangeRequired { get; set; }
        /// <summary>The server runs as a hosted (cloud) install.</summary>
        public bool HostedInstall { get; set; }
    }
}

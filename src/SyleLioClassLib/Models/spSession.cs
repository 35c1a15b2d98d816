using System;
using System.Threading;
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

        /// <summary>The session token the SSO site's sign-in made for the user (its push and FIDO page methods hand it on).</summary>
        public string SessionToken { get; set; }

        /// <summary>The tenant the admin works on; -1 for a super admin (every tenant).</summary>
        public int PartnerId { get; set; }

        /// <summary>The admin's time zone id (the user's own, else the tenant's, else the server's).</summary>
        public string TimeZone { get; set; }

        /// <summary>Short date pattern of the admin's culture at sign-in.</summary>
        public string DateFormat { get; set; }

        /// <summary>Long time pattern of the admin's culture at sign-in.</summary>
        public string TimeFormat { get; set; }

        /// <summary>The tenant's key provider (how its secrets are stored), set by the start page.</summary>
        public KeyProviderInfo KeyManager { get; set; }

        /// <summary>The tenant's directory authentication type (PartnerSettings [Directory Auth Type]).</summary>
        public short DirAuthType { get; set; }

        /// <summary>Grid column format of a date and time in the admin's formats.</summary>
        public string DateTimeGridColumnDataFormat
        {
            get
            {
                return "{0:" + DateFormat + " " + TimeFormat + "}";
            }
        }

        /// <summary>
        /// Fills the session's settings for the signed-in CurrentUser: the date and time formats of
        /// the request's culture and the time zone of the user or, failing that, of its tenant.
        /// </summary>
        public void Initialize(Connection conn)
        {
            // Formats of the culture the request runs in.
            DateFormat = Thread.CurrentThread.CurrentUICulture.DateTimeFormat.ShortDatePattern;
            TimeFormat = Thread.CurrentThread.CurrentUICulture.DateTimeFormat.LongTimePattern;
            PartnerId = CurrentUser.PartnerId;

            // The user's own time zone wins over the tenant's.
            TimeZone = null;
            if (!string.IsNullOrEmpty(CurrentUser.TimeZone))
            {
                TimeZone = CurrentUser.TimeZone;
            }
            if (TimeZone == null)
            {
                TablePartnerSettings partnerSettings = new InterfacePartnerSettings().FindPartnerSettingsByPartnerId(conn, CurrentUser.PartnerId);
                if (partnerSettings != null && !string.IsNullOrEmpty(partnerSettings.TimeZone))
                {
                    TimeZone = partnerSettings.TimeZone;
                }
            }

            // Else the server's own zone.
            if (TimeZone == null)
            {
                TimeZone = TimeZoneInfo.Local.Id;
            }
        }
    }
}

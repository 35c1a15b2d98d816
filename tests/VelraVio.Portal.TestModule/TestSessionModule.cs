// Test-only module of the 008 site's test copy (port 8083, tools/site.sh 008 8083 test): for a
// request with the header X-Test-Partner-User: ID it puts into the ASP.NET session the spSession
// that a passed portal login leaves for that user (second factor passed), built by the same 011
// code the login page calls. X-Test-Hosted-Install: 1 marks the session a hosted install.
// X-Test-Forgot-Password: DOMAIN puts the hand-over the login's "forgot password" link leaves for
// forgotpassword.aspx (the tenant of that domain). The module passes no licence check: the pages
// behind the login start from that session.
// The site on 8080 never loads it.
using System;
using System.Web;
using System.Web.SessionState;
using SyleLioClassLib;
using SyleLioClassLib.Database;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Models;
using SyleLioClassLib.Utility;

namespace VelraVio.Portal.TestModule
{
    public class TestSessionModule : IHttpModule
    {
        public const string UserHeader = "X-Test-Partner-User";
        public const string HostedHeader = "X-Test-Hosted-Install";
        public const string ForgotPasswordHeader = "X-Test-Forgot-Password";

        public void Init(HttpApplication application)
        {
            application.PostAcquireRequestState += OnPostAcquireRequestState;
        }

        public void Dispose()
        {
        }

        private void OnPostAcquireRequestState(object sender, EventArgs e)
        {
            HttpContext context = ((HttpApplication)sender).Context;
            HttpSessionState session = context.Session;
            if (session != null && !string.IsNullOrEmpty(context.Request.Headers[ForgotPasswordHeader]))
            {
                PutForgotPasswordHandOver(session, context.Request.Headers[ForgotPasswordHeader]);
            }
            int partnerUserId;
            if (session == null || !int.TryParse(context.Request.Headers[UserHeader], out partnerUserId))
            {
                return;
            }

            // A session of this user already in place is kept, with what the pages stored in it.
            bool hostedInstall = context.Request.Headers[HostedHeader] == "1";
            spSession current = session[spSession.SESSION_CONST] as spSession;
            if (current != null && current.CurrentUser != null && current.CurrentUser.Id == partnerUserId && current.HostedInstall == hostedInstall)
            {
                return;
            }

            Connection conn = new Connection();
            try
            {
                if (!conn.Connect())
                {
                    return;
                }
                conn.OpenConnection();

                // The user and its tenant, as the login finds them.
                spSession ospSession = new spSession();
                TablePartnerUser partnerUser = new InterfacePartnerUser().GetPartnerUser(conn, partnerUserId);
                if (partnerUser == null)
                {
                    return;
                }
                ospSession.CurrentUser = new InterfacePartnerUser().FindPartnerUserByLoginName(conn, partnerUser.PartnerId, partnerUser.LoginName);
                TablePartner partner = new InterfacePartner().GetPartner(conn, partnerUser.PartnerId);

                // What the login page sets once the password and the second factor have passed.
                ospSession.Initialize(conn);
                ospSession.PartnerId = SyleLioUserRoleUtility.GetAdminRole(ospSession.CurrentUser) == AdminRoleEnum.SuperAdmin ? -1 : ospSession.CurrentUser.PartnerId;
                ospSession.DomainName = partner.DomainName;
                ospSession.HostedInstall = hostedInstall;
                ospSession.OtpValidated = true;
                ospSession.IpAddress = SyleLioIpAddressUtility.GetIPAddress(context).ToString();
                // The login sends a user whose password has expired (the tenant's expiry days set) to change it first.
                TablePartnerSettings partnerSettings = new InterfacePartnerSettings().FindPartnerSettingsByPartnerId(conn, partner.Id);
                if (partnerSettings != null && partnerSettings.PasswordExpirationDays != null)
                {
                    DateTime? expiration = ospSession.CurrentUser.PasswordExpirationDate;
                    ospSession.PasswordChangeRequired = !expiration.HasValue || DateTime.Now >= expiration.Value;
                }
                session["PartnerId"] = partner.Id;
                session["DomainName"] = partner.DomainName;
                session[spSession.SESSION_CONST] = ospSession;
            }
            finally
            {
                conn.CloseConnection();
            }
        }

        /// <summary>What the login's "forgot password" link leaves once its domain passed: the tenant of the domain.</summary>
        private static void PutForgotPasswordHandOver(HttpSessionState session, string domainName)
        {
            Connection conn = new Connection();
            try
            {
                if (!conn.Connect())
                {
                    return;
                }
                conn.OpenConnection();
                TablePartner partner = new InterfacePartner().GetDomain(conn, domainName);
                if (partner == null)
                {
                    return;
                }
                session["PartnerId"] = partner.Id;
                session["DomainName"] = partner.DomainName;
                session["forgotpassword.aspx_DomainName"] = partner.DomainName;
                session["forgotpassword.aspx_UserName"] = string.Empty;
                session["forgotpassword.aspx_PartnerId"] = partner.Id;
            }
            finally
            {
                conn.CloseConnection();
            }
        }
    }
}

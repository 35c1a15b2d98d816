namespace VelraVio.Portal.Tests;

/// <summary>The portal's session pages: the session check of every page, and Logoff.</summary>
public class SessionTests
{
    [Fact]
    public void Logoff_ends_the_session_audits_it_and_returns_to_the_login_with_domain_and_user()
    {
        string domain = "logoff-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        int partnerId = PortalClient.CreateTenant(domain);
        int userId = PortalClient.CreateAdmin(partnerId, "admin-" + domain);
        PortalClient portal = new PortalClient(userId);

        // A page behind the session check opens for the signed-in admin.
        portal.Get("WebForm3.aspx");
        Assert.EndsWith("/WebForm3.aspx", portal.Url);

        portal.Get("Logoff.aspx");

        // Back to the login with the domain and user filled in, and the log-off audited for the user.
        Assert.Contains("default.aspx?d=" + domain + "&u=admin-" + domain, portal.Url);
        // AuditAction.AdminLogoff is 2.
        Assert.Equal("1", PortalClient.Sql($"SELECT COUNT(*) FROM `PartnerUserAudit` WHERE `Partner User Id`={userId} AND `Partner Id`={partnerId} AND `Action`=2;"));
    }

    [Fact]
    public void A_page_behind_the_session_check_sends_a_visitor_without_session_to_the_login()
    {
        PortalClient visitor = new PortalClient(PortalClient.TestSite);

        visitor.Get("WebForm3.aspx");

        Assert.Contains("/default.aspx", visitor.Url);
    }
}

using System.Text.Json.Nodes;

namespace VelraVio.Portal.Tests;

/// <summary>Mail from the portal: a request to support (contactsupport.aspx), the hosted super admin's message to all administrators (broadcastmessage.aspx).</summary>
public class SupportTests
{
    [Fact]
    public void A_support_request_is_mailed_to_support()
    {
        string domain = "support-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        int partnerId = PortalClient.CreateTenant(domain);
        int adminId = PortalClient.CreateAdmin(partnerId, "admin-" + domain);
        PortalClient portal = new PortalClient(adminId);
        portal.Get("contactsupport.aspx");
        // The form starts with the admin's address.
        Assert.Equal("admin-" + domain + "@localhost", portal.Value("tbxEmail"));

        // Without a phone number the request is refused; with one it is mailed to Support.ToEmailAddress.
        portal.Click("btnAction", ("tbxPhone", ""), ("tbxDescription", "Help " + domain));
        Assert.Contains("Enter a phone number or an e-mail address.", portal.Messages());
        portal.Click("btnAction", ("tbxPhone", "+15555550123"), ("ddlProblemArea", "Tokens"), ("tbxDescription", "Help " + domain));

        Assert.Contains("Your request was sent to support.", portal.Messages());
        JsonNode mail = Assert.Single(AccountTests.MailsTo("support@localhost"), candidate => ((string)candidate["body"]).Contains("Question:Help " + domain));
        Assert.Contains("PartnerId:" + partnerId, (string)mail["body"]);
        Assert.Contains("Area:Tokens", (string)mail["body"]);
        Assert.Contains("Phone:+15555550123", (string)mail["body"]);
    }

    [Fact]
    public void A_hosted_super_admin_mails_each_administrator()
    {
        string domain = "bcast-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        int superAdminId = PortalClient.CreateAdmin(PortalClient.CreateTenant(domain), "root-" + domain, "S", "Y");
        PortalClient.CreateAdmin(PortalClient.CreateTenant("t-" + domain), "admin-" + domain);
        PortalClient portal = new PortalClient(superAdminId, true);
        portal.Get("broadcastmessage.aspx");
        // The distribution list holds every administrator's address.
        Assert.Contains("admin-" + domain + "@localhost", portal.Value("tbxDistributionList"));

        // The list cut down to the lines of two addresses, posted as a browser posts a text area's lines: each gets the message on its own.
        string first = "admin-" + domain + "@localhost";
        string second = "root-" + domain + "@localhost";
        string[] kept = portal.Value("tbxDistributionList").Split('\n').Where(line => line == first || line == second).ToArray();
        portal.Click("btnAction", ("tbxDistributionList", string.Join("\r\n", kept)), ("tbxSubject", "Maintenance " + domain), ("tbxDescription", "Tonight at ten."));

        Assert.Contains(portal.Messages(), message => message.StartsWith("The message was sent to 2 administrators"));
        foreach (string address in new[] { first, second })
        {
            JsonNode mail = Assert.Single(AccountTests.MailsTo(address), candidate => (string)candidate["subject"] == "Maintenance " + domain);
            Assert.Single(mail["to"].AsArray());
        }
    }

    [Fact]
    public void Only_a_hosted_super_admin_may_broadcast()
    {
        // A super admin of an installation that is not hosted is sent to the start page.
        PortalClient portal = TenantTests.SuperAdmin();
        portal.Get("broadcastmessage.aspx");

        Assert.EndsWith("/home.aspx", portal.Url);
    }
}

using System.Text;
using System.Text.Json.Nodes;

namespace VelraVio.Portal.Tests;

/// <summary>
/// The portal login (default.aspx) on the site of 8080: no licence ships, so it stops before any credential check.
/// Its second factor's page methods are tried on the test copy, from the session a passed password step leaves.
/// </summary>
public class LoginTests
{
    [Fact]
    public void Login_is_refused_for_want_of_a_licence_before_the_credentials_are_checked()
    {
        string domain = "login-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        int partnerId = PortalClient.CreateTenant(domain);
        int adminId = PortalClient.CreateAdmin(partnerId, "admin-" + domain);
        PortalClient browser = new PortalClient();

        // The login page opens with the licence message.
        browser.Get("default.aspx");
        Assert.Contains(browser.Messages(), message => message.Contains("No licence file found"));

        // A login with a wrong password stops at the licence: the password is not even counted as a failure.
        browser.Click("btnLogin", ("tbxDomain_Name", domain), ("tbxUser_Name", "admin-" + domain), ("tbxPassword", "wrong"));
        Assert.Contains(browser.Messages(), message => message.Contains("No licence file found"));
        Assert.Equal("0", PortalClient.Sql($"SELECT `FailedUsernamePasswordLoginAttempts` FROM `PartnerUser` WHERE `Id`={adminId};"));

        // No session was made: the start page sends the browser back to the login.
        browser.Get("home.aspx");
        Assert.Contains("/default.aspx", browser.Url);
    }

    [Fact]
    public void The_second_factors_page_method_mails_a_one_time_code_of_the_admins_token()
    {
        string domain = "otp-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        int partnerId = PortalClient.CreateTenant(domain);
        int adminId = PortalClient.CreateAdmin(partnerId, "admin-" + domain);
        PortalClient.Sql($"INSERT INTO `Device` (`Partner Id`,`OTP Length`,`Printed Serial Number`,`Assigned Partner User Id`,`Device Type`,`Status`) VALUES ({partnerId},6,'PSN-{domain}',{adminId},8,0);");
        StringContent emailOption = new StringContent("{\"deliveryMethod\":1}", Encoding.UTF8, "application/json");

        // Without a session the page method refuses (AuditResultCode.SessionTokenInvalid).
        using HttpClient anonymous = new HttpClient { BaseAddress = new Uri(PortalClient.TestSite), Timeout = TimeSpan.FromSeconds(300) };
        Assert.NotEqual(0, (int)PageMethodReply(anonymous.PostAsync("default.aspx/SendOtpMethod", emailOption).Result)["errorCode"]);

        // The login page's "code by e-mail" button, from the admin's session: the token keeps a fresh code, mailed to the admin.
        using HttpClient admin = new HttpClient { BaseAddress = new Uri(PortalClient.TestSite), Timeout = TimeSpan.FromSeconds(300) };
        admin.DefaultRequestHeaders.Add("X-Test-Partner-User", adminId.ToString());
        JsonNode reply = PageMethodReply(admin.PostAsync("default.aspx/SendOtpMethod", emailOption).Result);

        Assert.Equal(0, (int)reply["errorCode"]);
        string code = PortalClient.Sql($"SELECT `SendOTP` FROM `Device` WHERE `Assigned Partner User Id`={adminId};");
        Assert.Matches("^[0-9]{6}$", code);
        Assert.Contains(AccountTests.MailsTo("admin-" + domain + "@localhost"), mail => ((string)mail["body"]).Contains(code));
    }

    /// <summary>The JSON a page method returned (ASP.NET AJAX wraps it as {"d": "..."}).</summary>
    private static JsonNode PageMethodReply(HttpResponseMessage response)
    {
        return JsonNode.Parse((string)JsonNode.Parse(response.Content.ReadAsStringAsync().Result)["d"]);
    }
}

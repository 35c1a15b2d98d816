namespace VelraVio.Portal.Tests;

/// <summary>The portal login (default.aspx) on the site of 8080: no licence ships, so it stops before any credential check.</summary>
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
}

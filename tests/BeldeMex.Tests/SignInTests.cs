namespace BeldeMex.Tests;

/// <summary>The sign-in pages of the 009 site and the app portal they lead to, as a browser uses them.</summary>
public class SignInTests
{
    [Fact]
    public void PasswordAndTotp_LeadToThePortal_WithEachAppsPolicyStatus()
    {
        var userId = Idp.AddUser("sso-portal");
        Idp.AddApp(userId, "portal-open");
        Idp.AddApp(userId, "portal-closed", accessTypeToday: 0);

        var site = Idp.SignIn("sso-portal");

        Assert.Contains("Welcome Test sso-portal.", site.Messages());
        var rows = System.Text.RegularExpressions.Regex.Matches(site.Html, "<tr[^>]*>(.*?)</tr>", System.Text.RegularExpressions.RegexOptions.Singleline)
            .Select(m => m.Groups[1].Value).ToArray();
        Assert.Contains(rows, r => r.Contains("portal-open") && r.Contains("<td>OK</td>"));
        Assert.Contains(rows, r => r.Contains("portal-closed") && r.Contains("<td>Not permitted</td>"));
    }

    [Fact]
    public void WrongPassword_IsRefused()
    {
        Idp.AddUser("sso-wrongpw");
        var site = new SiteClient();
        site.Get("SSOLogin.aspx?d=" + Idp.Domain);

        site.PostBack(("tbxUser_Name", "sso-wrongpw"), ("tbxPassword", "Wrong1!x"), ("btnLogin", "Log in"));

        Assert.Contains("Login failed.", site.Messages());
        Assert.DoesNotContain("tbxOTPPassword", site.Html);
    }
}

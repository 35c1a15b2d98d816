/*
 * Each test drives the running 009 site through SiteClient and sets up and inspects its data
 * through Idp. It recreates a user of tenant 1, posts a page's form, then checks the page's
 * messages, the mail the SMTP sink recorded, or the user's stored row.
 */
namespace BeldeMex.Tests;

/// <summary>The signed-in user's password change and the forgotten-password mail of the 009 site.</summary>
public class AccountTests
{
    [Fact]
    public void ChangedPassword_IsMailedAbout_AndSignsIn()
    {
        Idp.AddUser("sso-change");
        var site = Idp.SignIn("sso-change");

        site.Get("ChangePassword.aspx");
        // The current password is Idp.Password, the one AddUser stored. The new one goes into both
        // the new and the confirm field so that only the change itself is tested.
        site.PostBack(("tbxPassword", Idp.Password), ("tbxNewPassword", "Changed2Pw"), ("tbxConfirmPassword", "Changed2Pw"), ("btnLogin", "Change"));

        Assert.EndsWith("/default.aspx", site.Url);
        Assert.Contains("Password has been changed.", site.Messages());
        var mail = Idp.Mails("sso-change@localhost").Last();
        Assert.Equal("Your password was changed", (string)mail["subject"]);
        Assert.DoesNotMatch("\\{\\{| \\.", (string)mail["body"]);   // no placeholder left unfilled or empty
        // A fresh client has none of the first session's cookies, so it can only get past the
        // password step with the new password.
        var again = new SiteClient();
        again.Get("SSOLogin.aspx?d=" + Idp.Domain);
        again.PostBack(("tbxUser_Name", "sso-change"), ("tbxPassword", "Changed2Pw"), ("btnLogin", "Log in"));
        // Reaching the one-time-code prompt shows that the password step accepted Changed2Pw.
        Assert.Contains("Enter the one-time code of your token.", again.Messages());
    }

    [Fact]
    public void ChangePassword_RefusesAWrongCurrentPassword()
    {
        Idp.AddUser("sso-change-wrong");
        var site = Idp.SignIn("sso-change-wrong");

        site.Get("ChangePassword.aspx");
        site.PostBack(("tbxPassword", "NotMine1x"), ("tbxNewPassword", "Changed2Pw"), ("tbxConfirmPassword", "Changed2Pw"), ("btnLogin", "Change"));

        Assert.Contains("The password is not valid.", site.Messages());
        // The stored password is still the one AddUser wrote, so the refused change left the row
        // untouched.
        Assert.Equal(Idp.Password, Idp.Sql("SELECT `Login Password` FROM `PartnerUser` WHERE `Login Name`='sso-change-wrong';"));
    }

    [Fact]
    public void ForgotPassword_MailsThePassword()
    {
        Idp.AddUser("sso-forgot");
        var site = new SiteClient();
        site.Get("SAML/ForgotPassword.aspx");

        site.PostBack(("tbxDomain", Idp.Domain), ("tbxEmail_Name", "sso-forgot@localhost"), ("btnLogin", "Send"));

        Assert.Contains("An e-mail with your password was sent.", site.Messages());
        // The body must carry the stored password itself, as AddUser wrote it.
        Assert.Contains(Idp.Password, (string)Idp.Mails("sso-forgot@localhost").Last()["body"]);
    }
}

/*
 * Drives the portal's test site for an admin's own account pages and checks the outcome in page
 * messages, database rows and recorded mails. Most tests create a fresh tenant and admin under a
 * random domain, so reruns never meet earlier rows. A PortalClient built with an admin id starts
 * signed in. The headers X-Test-Partner-User and X-Test-Forgot-Password are read by
 * TestSessionModule, which builds the signed-in session or the forgot-password hand-over before
 * the page runs. PortalClient.Sql reads rows back from the database, and MailsTo filters what the
 * SMTP sink recorded.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace VelraVio.Portal.Tests;

/// <summary>The admin's own account: password change, password recovery by mail, terms acknowledgment, the tour's completion.</summary>
public class AccountTests
{
    /// <summary>
    /// A wrong current password is refused first. The password the admin was created with then
    /// changes it, which must update the row and send a notice mail.
    /// </summary>
    [Fact]
    public void An_admin_changes_its_password_and_is_mailed_a_notice()
    {
        // Eight hex digits of a new GUID keep the domain and admin login unique for each run.
        string domain = "chpw-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        int adminId = PortalClient.CreateAdmin(PortalClient.CreateTenant(domain), "admin-" + domain);
        PortalClient portal = new PortalClient(adminId);
        portal.Get("changepassword.aspx");

        // A wrong current password is refused.
        portal.Click("btnSend", ("tbxCurrentPassword", "wrong"), ("tbxNewPassword", "NewSecret9"), ("tbxConfirmPassword", "NewSecret9"));
        Assert.Contains("The current password is not correct.", portal.Messages());

        portal.Click("btnSend", ("tbxCurrentPassword", "Secret1!"), ("tbxNewPassword", "NewSecret9"), ("tbxConfirmPassword", "NewSecret9"));

        Assert.Contains("The password was changed.", portal.Messages());
        // The new value is read back from the admin's row.
        Assert.Equal("NewSecret9", PortalClient.Sql($"SELECT `Login Password` FROM `PartnerUser` WHERE `Id`={adminId};"));
        // Any mail to the admin's address with this subject passes, whatever else the sink holds.
        Assert.Contains(MailsTo("admin-" + domain + "@localhost"), mail => (string)mail["subject"] == "Your password was changed");
    }

    [Fact]
    public void An_admin_whose_password_expired_must_change_it_before_any_other_page()
    {
        string domain = "expired-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        int partnerId = PortalClient.CreateTenant(domain);
        int adminId = PortalClient.CreateAdmin(partnerId, "admin-" + domain);
        // The tenant's passwords last 90 days; the admin's has never been set (as the seed's admin at first login).
        PortalClient.Sql($@"UPDATE `PartnerSettings` SET `Password Expiration Days`=90 WHERE `Partner Id`={partnerId};
            UPDATE `PartnerUser` SET `Password Expiration Date`=NULL WHERE `Id`={adminId};");
        // TestSessionModule sets PasswordChangeRequired when the tenant has expiry days and the
        // user's expiration date is null or already past; here it is null.
        PortalClient portal = new PortalClient(adminId);

        // The start page sends the admin to change the password.
        portal.Get("home.aspx");
        // The start page sends the admin to the change page and says why.
        Assert.EndsWith("/changepassword.aspx", portal.Url);
        Assert.Contains("Your password has expired. Choose a new one.", portal.Messages());

        // After the change, the expiration date is 90 days ahead, matching the tenant's setting.
        portal.Click("btnSend", ("tbxCurrentPassword", "Secret1!"), ("tbxNewPassword", "Renewed42"), ("tbxConfirmPassword", "Renewed42"));

        // The new password lasts 90 days, and the start page opens.
        Assert.Equal("90", PortalClient.Sql($"SELECT DATEDIFF(`Password Expiration Date`, NOW()) FROM `PartnerUser` WHERE `Id`={adminId};"));
        portal.Get("home.aspx");
        // The module keeps a session that already holds this user, so what the change page stored
        // stays and home.aspx opens.
        Assert.EndsWith("/home.aspx", portal.Url);
    }

    [Fact]
    public void A_recovery_mail_leads_to_a_new_password()
    {
        string domain = "forgot-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        string address = "admin-" + domain + "@localhost";
        int adminId = PortalClient.CreateAdmin(PortalClient.CreateTenant(domain), "admin-" + domain);
        // The browser arrives from the login's "forgot password" link of this domain.
        PortalClient browser = new PortalClient(PortalClient.TestSite).WithHeader("X-Test-Forgot-Password", domain);
        browser.Get("forgotpassword.aspx");

        browser.Click("btnSend", ("tbxEmail", address));

        // The mail holds the recovery link; it opens the new-password form, also in a German browser, where the page
        // runs in German and the link's expiry still checks.
        JsonNode mail = Assert.Single(MailsTo(address), candidate => (string)candidate["subject"] == "Password recovery");
        // Takes the first URL in the body that leads to forgotpasswordrecovery.aspx with its query
        // string, up to the next whitespace.
        string link = Regex.Match((string)mail["body"], "http\\S*forgotpasswordrecovery\\.aspx\\?\\S*").Value;
        PortalClient recovery = new PortalClient(PortalClient.TestSite).WithHeader("Accept-Language", "de-DE");
        // Only the part from the page name on is kept, so the request goes to the client's own
        // site.
        recovery.Get(link.Substring(link.IndexOf("forgotpasswordrecovery", StringComparison.Ordinal)));
        Assert.Contains("Enter your new password.", recovery.Messages());

        recovery.Click("btnSend", ("tbxNewPassword", "Recovered7"), ("tbxConfirmPassword", "Recovered7"));

        Assert.Contains("The password was changed.", recovery.Messages());
        Assert.Equal("Recovered7", PortalClient.Sql($"SELECT `Login Password` FROM `PartnerUser` WHERE `Id`={adminId};"));

        // A link whose signature was altered is refused.
        recovery.Get(link.Substring(link.IndexOf("forgotpasswordrecovery", StringComparison.Ordinal)).Replace("MId=", "MId=x"));
        // An "x" inserted after "MId=" breaks the signature, so the new-password prompt must not
        // appear.
        Assert.DoesNotContain("Enter your new password.", recovery.Messages());
    }

    [Fact]
    public void The_recovery_login_and_signed_in_pages_open_whatever_the_browsers_first_language()
    {
        int adminId = PortalClient.CreateAdmin(1, "lang-" + Guid.NewGuid().ToString("N").Substring(0, 8), "S", "Y");
        // A weighted list, a wildcard and an unknown culture must all leave the pages working.
        foreach (string language in new[] { "de;q=0.9, en;q=0.8", "*", "xx-YY" })
        {
            PortalClient browser = new PortalClient().WithHeader("Accept-Language", language);
            // An empty MId must give the invalid-link message, not an error.
            browser.Get("forgotpasswordrecovery.aspx?MId=");
            Assert.Contains("The recovery link is not valid.", browser.Messages());
            browser.Get("default.aspx");
            // No licence passes on the test site, so the login page reports it.
            Assert.Contains(browser.Messages(), message => message.Contains("No licence file found"));

            PortalClient portal = new PortalClient(adminId).WithHeader("Accept-Language", language);
            portal.Get("home.aspx");
            // Signed-in pages greet the admin in English for every language header.
            Assert.Contains(portal.Messages(), message => message.StartsWith("Welcome Test Admin."));
        }
    }

    [Fact]
    public void Acknowledging_the_terms_records_it_for_90_days()
    {
        string domain = "terms-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        int adminId = PortalClient.CreateAdmin(PortalClient.CreateTenant(domain), "admin-" + domain);
        PortalClient portal = new PortalClient(adminId);
        // The page is given the admin's own id in the query string.
        portal.Get("siteterms.aspx?PartnerUserId=" + adminId);
        Assert.Contains("Terms of use", portal.Html);
        Assert.Contains("I agree to the terms of use.", portal.PageText());

        // Agreeing enables the confirm button (captioned Confirm), which records the acknowledgment.
        portal.Raise("chkboxAgreeToTerms", "", ("chkboxAgreeToTerms", "on"));
        // After the postback, the confirm button is named btnConfirmLicenseAcknowledgment and
        // captioned Confirm.
        Assert.Matches("<input[^>]*name=\"btnConfirmLicenseAcknowledgment\"[^>]*value=\"Confirm\"", portal.Html);
        portal.Click("btnConfirmLicenseAcknowledgment");

        // The recorded acknowledgment expires 90 days after it was made.
        Assert.Equal("90", PortalClient.Sql($"SELECT DATEDIFF(`ExpiresDate`, `AcknowledgeDate`) FROM `PartnerUserLicenseAcknowledgment` WHERE `PartnerUserId`={adminId};"));
        Assert.EndsWith("/home.aspx", portal.Url);
    }

    [Fact]
    public void The_tour_status_records_a_finished_tour_for_a_signed_in_admin_only()
    {
        string domain = "tour-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        int adminId = PortalClient.CreateAdmin(PortalClient.CreateTenant(domain), "admin-" + domain);
        using HttpClient anonymous = new HttpClient { BaseAddress = new Uri(PortalClient.TestSite), Timeout = TimeSpan.FromSeconds(300) };
        // Without the test header there is no signed-in session, and the handler answers 401.
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, anonymous.PostAsync("TourStatus.ashx", null).Result.StatusCode);

        using HttpClient admin = new HttpClient { BaseAddress = new Uri(PortalClient.TestSite), Timeout = TimeSpan.FromSeconds(300) };
        // TestSessionModule turns this header into a signed-in session of the admin.
        admin.DefaultRequestHeaders.Add("X-Test-Partner-User", adminId.ToString());
        Assert.Equal("{\"ok\":true}", admin.PostAsync("TourStatus.ashx", null).Result.Content.ReadAsStringAsync().Result);
        // The finished tour is stored on the admin's row as 1.
        Assert.Equal("1", PortalClient.Sql($"SELECT `OnboardingTourCompleted` FROM `PartnerUser` WHERE `Id`={adminId};"));
    }

    /// <summary>The mails the SMTP sink recorded for an address.</summary>
    public static JsonNode[] MailsTo(string address)
    {
        // Each line the sink recorded is parsed as JSON, and a mail is kept when its "to" array
        // holds the address exactly, compared case-sensitively.
        return PortalClient.Mails().Select(line => JsonNode.Parse(line)).Where(mail => mail["to"].AsArray().Any(to => (string)to == address)).ToArray();
    }
}

using System.Text.Json.Nodes;

namespace VelraVio.Portal.Tests;

/// <summary>partneruserdetail.aspx: an administrator adds and edits a user of the tenant.</summary>
public class UserDetailTests
{
    [Fact]
    public void An_admin_adds_a_user_with_its_settings_and_enrolment_mail_then_edits_it()
    {
        var (partnerId, _, portal, domain) = TokenPagesTests.SignedInTenant("uadd");
        portal.Get("partneruserdetail.aspx?Id=-1");

        // A login name in use is refused, and nothing is added.
        portal.Click("btnAction", ("tbxLogin_NameData", "admin-" + domain), ("tbxLogin_PasswordData", "482913"), ("radioUserRole", "N"));
        Assert.Contains("The login name \"admin-" + domain + "\" is already in use.", portal.Messages());
        Assert.Equal("1", PortalClient.Sql($"SELECT COUNT(*) FROM `PartnerUser` WHERE `Partner Id`={partnerId};"));

        // A user with no administrator role gets a PIN (web.config Server.AllowVpnResetPin), e-mail lower case, the phone in E.164.
        portal.Click("btnAction",
            ("tbxLogin_NameData", "carol-" + domain), ("tbxLogin_PasswordData", "482913"),
            ("tbxFirst_NameData", "Carol"), ("tbxLast_NameData", "Jones"),
            ("tbxPrimaryEmail", "Carol-" + domain + "@Example.com"), ("tbxAlternateEmail", "home-" + domain + "@example.com"),
            ("tbxCellPhone", "(202) 555-0143"), ("radioUserRole", "N"), ("chkboxVIP", "on"), ("chkboxBypassMFA", "on"));
        Assert.Contains("success: The user was added.", portal.Toasts());
        string[] row = PortalClient.Sql($"SELECT `Id`,`Email`,`Cell Phone`,`Admin Privilege`,`VIP`,`Bypass MFA`,`Login Password` FROM `PartnerUser` WHERE `Login Name`='carol-{domain}';").Split('\t');
        Assert.Equal(new[] { "carol-" + domain + "@example.com", "+12025550143", "N", "1", "1", "482913" }, row.Skip(1).ToArray());
        Assert.Equal("home-" + domain + "@example.com", PortalClient.Sql($"SELECT `EmailAddress` FROM `PartnerUserEmail` WHERE `PartnerUserId`={row[0]};"));

        // The enrolment mail went to both addresses.
        JsonNode mail = AccountTests.MailsTo("carol-" + domain + "@example.com").Single();
        Assert.Contains("home-" + domain + "@example.com", mail["to"].AsArray().Select(to => (string)to));
        Assert.Contains("user name carol-" + domain, (string)mail["body"]);

        // The page is the new user's now: disabling it and clearing the other e-mail are saved.
        portal.Click("btnAction", ("tbxLast_NameData", "Smith"), ("ddlStatus", "Disabled"), ("tbxAlternateEmail", ""));
        Assert.Contains("success: The user was updated.", portal.Toasts());
        Assert.Equal("Smith\t1", PortalClient.Sql($"SELECT `Last Name`,`Disabled Date` IS NOT NULL FROM `PartnerUser` WHERE `Id`={row[0]};"));
        Assert.Equal("0", PortalClient.Sql($"SELECT COUNT(*) FROM `PartnerUserEmail` WHERE `PartnerUserId`={row[0]};"));
    }

    [Fact]
    public void A_VIP_users_page_lists_its_tokens_and_sign_ins_sends_a_test_SMS_and_the_sign_in_mail_resets_failed_sign_ins_and_deletes_its_token()
    {
        var (partnerId, _, portal, domain) = TokenPagesTests.SignedInTenant("uedit");
        int userId = TokenPagesTests.User(partnerId, "dan-" + domain);
        int tokenId = TokenPagesTests.Token(partnerId, "PSN-" + domain, userId);
        PortalClient.Sql($@"UPDATE `Partner` SET `SMS Gateway User Name`='AC{domain}',`SMS Gateway Password`='secret',`SMS Gateway Provider Specific2`='+15550000000' WHERE `Id`={partnerId};
            UPDATE `PartnerUser` SET `FailedUsernamePasswordLoginAttempts`=3,`VIP`=1 WHERE `Id`={userId};
            INSERT INTO `PartnerUserAudit` (`Action`,`ResultCode`,`Severity`,`Date`,`Type`,`Partner Id`,`Partner User Id`,`IPv4`) VALUES (4,0,1,NOW(6),0,{partnerId},{userId},'10.9.8.7');");

        // The list's VIP filter leaves the user alone; its Edit opens the user's page, with its token and latest sign-in.
        TokenPagesTests.User(partnerId, "ed-" + domain);
        portal.Get("partnerusers.aspx");
        portal.Raise("chkboxVIPFilter", "", ("chkboxVIPFilter", "on"));
        Assert.Equal(new[] { userId.ToString() }, portal.GridKeys("Grid1"));
        portal.RaiseGridEvent("Edit", userId.ToString());
        Assert.Equal("dan-" + domain, portal.Value("tbxLogin_NameData"));
        Assert.Equal(new[] { tokenId.ToString() }, portal.GridKeys("Grid1"));
        Assert.Contains(portal.GridRows("grdAuthenticationHistory"), cells => cells.Contains("10.9.8.7"));

        // A test SMS to the number typed reaches the Twilio stand-in from the tenant's account.
        portal.Raise("btlTestSms", "", ("tbxCellPhone", "(202) 555-0178"));
        Assert.Contains("A test sms message was sent to (202) 555-0178.", portal.Messages());
        JsonNode sms = JsonNode.Parse(new HttpClient().GetStringAsync("http://127.0.0.1:8090/sent").Result).AsArray().Last(sent => (string)sent["account"] == "AC" + domain);
        Assert.Equal("(202) 555-0178", (string)sms["To"]);
        Assert.Equal("Test sms message from SyleLioID", (string)sms["Body"]);

        // The failed sign-ins count goes back to 0.
        portal.Raise("btlResetFailedLoginAttempts");
        Assert.Equal("0", PortalClient.Sql($"SELECT `FailedUsernamePasswordLoginAttempts` FROM `PartnerUser` WHERE `Id`={userId};"));

        // "Send sign-in e-mail" asks first; the administrator's notice then reaches the user.
        portal.Raise("btlSendLoginEmail");
        portal.Click("btnConfirmSendEmail");
        Assert.Contains("success: The e-mail was sent to dan-" + domain + "@localhost.", portal.Toasts());
        Assert.Single(AccountTests.MailsTo("dan-" + domain + "@localhost"));

        // The token row's delete asks first, then removes the token.
        portal.RaiseGridEvent("Delete", tokenId.ToString());
        Assert.Contains("PSN-" + domain, portal.TextOf("lblMessage"));
        portal.Click("btnConfirm");
        Assert.Equal("0", PortalClient.Sql($"SELECT COUNT(*) FROM `Device` WHERE `Id`={tokenId};"));
        Assert.Empty(portal.GridKeys("Grid1"));
    }
}

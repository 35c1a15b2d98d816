using System.Text.Json.Nodes;

namespace VelraVio.Portal.Tests;

/// <summary>partneruserdetailreadonly.aspx (PartnerUserDetailReadOnly): the help desk's view of a user and its actions.</summary>
public class UserReadOnlyTests
{
    [Fact]
    public void The_help_desk_sends_a_user_the_sign_in_mail_and_a_tokens_activation_mail()
    {
        string domain = "hdmail-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        int partnerId = PortalClient.CreateTenant(domain);
        int deskId = PortalClient.CreateAdmin(partnerId, "desk-" + domain, "3");
        int userId = TokenPagesTests.User(partnerId, "eve-" + domain);
        int tokenId = TokenPagesTests.Token(partnerId, "PSN-" + domain, userId);
        PortalClient portal = PortalClient.SignIn(deskId);

        // The user list's View opens the help desk's page of the user.
        portal.Get("partnerusers.aspx");
        portal.RaiseGridEvent("View", userId.ToString());
        Assert.EndsWith("partneruserdetailreadonly.aspx", portal.Url);
        Assert.Equal("eve-" + domain, portal.Value("tbxLogin_NameData"));

        // "Send sign-in e-mail" asks first; the mail then reaches the user, no placeholder of it left unfilled or empty.
        portal.Raise("btlSendLoginEmail");
        portal.Click("btnConfirmSendEmail");
        Assert.Contains("success: The e-mail was sent to eve-" + domain + "@localhost.", portal.Toasts());
        Assert.DoesNotMatch("\\{\\{|: \r\n", (string)Assert.Single(AccountTests.MailsTo("eve-" + domain + "@localhost"))["body"]);

        // The token row's e-mail action sends the token's activation mail.
        portal.RaiseGridEvent("Email", tokenId.ToString());
        Assert.Contains("The activation e-mail was sent.", portal.Messages());
        JsonNode[] mails = AccountTests.MailsTo("eve-" + domain + "@localhost");
        Assert.Equal(2, mails.Length);
        Assert.Contains("PSN-" + domain, (string)mails[1]["body"]);
    }

    [Fact]
    public void The_help_desk_calls_a_user_gives_it_a_new_PIN_and_resets_it()
    {
        string domain = "hdpin-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        int partnerId = PortalClient.CreateTenant(domain);
        int deskId = PortalClient.CreateAdmin(partnerId, "desk-" + domain, "3");
        int userId = TokenPagesTests.User(partnerId, "fay-" + domain);
        PortalClient.Sql($@"UPDATE `Partner` SET `SMS Gateway User Name`='AC{domain}',`SMS Gateway Password`='secret',`SMS Gateway Provider Specific2`='+15550000000' WHERE `Id`={partnerId};
            UPDATE `PartnerUser` SET `Login Password`='111111',`Cell Phone`='+12025550191' WHERE `Id`={userId};");
        PortalClient portal = PortalClient.SignIn(deskId);
        portal.Get("partneruserdetailreadonly.aspx?Id=" + userId);

        // A test call to the user's phone is placed through the tenant's Twilio account.
        portal.Raise("btlTestCall");
        JsonNode call = JsonNode.Parse(new HttpClient().GetStringAsync("http://127.0.0.1:8090/sent").Result).AsArray().Last(sent => (string)sent["account"] == "AC" + domain);
        Assert.Equal("Calls", (string)call["kind"]);
        Assert.Equal("+1 202-555-0191", (string)call["To"]);

        // "New password" makes a PIN (the user has no administrator role); saving stores it and mails the user.
        portal.ClickImage("btnNewPassword");
        string pin = portal.Value("tbxLogin_PasswordData");
        Assert.Matches("^[0-9]{6}$", pin);
        portal.Raise("btlSave");
        Assert.Equal(pin, PortalClient.Sql($"SELECT `Login Password` FROM `PartnerUser` WHERE `Id`={userId};"));
        Assert.NotEmpty(AccountTests.MailsTo("fay-" + domain + "@localhost"));

        // The PIN reset stores the reset marker in its place.
        portal.Raise("btlVpnPinRest");
        Assert.Contains("The PIN was reset; the user sets a new one at the next sign-in.", portal.Messages());
        Assert.Equal("*PIN-RESET*", PortalClient.Sql($"SELECT `Login Password` FROM `PartnerUser` WHERE `Id`={userId};"));
    }

    [Fact]
    public void The_help_desk_may_not_open_an_administrator()
    {
        string domain = "hddeny-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        int partnerId = PortalClient.CreateTenant(domain);
        int deskId = PortalClient.CreateAdmin(partnerId, "desk-" + domain, "3");
        int adminId = PortalClient.CreateAdmin(partnerId, "admin-" + domain, "Y");
        PortalClient portal = PortalClient.SignIn(deskId);

        portal.Get("partneruserdetailreadonly.aspx?Id=" + adminId);
        Assert.EndsWith("home.aspx", portal.Url);
        Assert.DoesNotContain("admin-" + domain, portal.Html);
    }

    [Fact]
    public void The_help_desk_saves_a_user_without_touching_its_password()
    {
        string domain = "hdsave-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        int partnerId = PortalClient.CreateTenant(domain);
        int deskId = PortalClient.CreateAdmin(partnerId, "desk-" + domain, "3");
        int userId = TokenPagesTests.User(partnerId, "gus-" + domain);
        PortalClient portal = PortalClient.SignIn(deskId);
        portal.Get("partneruserdetailreadonly.aspx?Id=" + userId);

        // The password box opens locked and empty; saving leaves the stored password as it was.
        portal.Raise("btlSave");
        Assert.Contains("success: The user was updated.", portal.Toasts());
        Assert.Equal("Secret1!", PortalClient.Sql($"SELECT `Login Password` FROM `PartnerUser` WHERE `Id`={userId};"));
    }
}

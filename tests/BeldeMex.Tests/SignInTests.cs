/*
 * Drives the sign-in pages and the portal through SiteClient, a session that keeps its cookies and
 * follows redirects. Each test first writes its user, app, device or token rows with the Idp
 * helpers or raw SQL, then walks the login steps by posting the page's form back, clicking buttons
 * or calling page methods. Results are read from the final URL after redirects and from the texts
 * of the page's message bars. Every test uses its own login names, so rows left by other tests do
 * not change its outcome.
 */
namespace BeldeMex.Tests;

/// <summary>The sign-in pages of the 009 site and the app portal they lead to, as a browser uses them.</summary>
public class SignInTests
{
    [Fact]
    public void PasswordAndTotp_LeadToThePortal_WithEachAppsPolicyStatus()
    {
        var userId = Idp.AddUser("sso-portal");
        Idp.AddApp(userId, "portal-open");
        // This app is added with accessTypeToday 0, which the test expects the portal to show as
        // Not permitted.
        Idp.AddApp(userId, "portal-closed", accessTypeToday: 0);

        var site = Idp.SignIn("sso-portal");

        Assert.Contains("Welcome Test sso-portal.", site.Messages());
        // Singleline lets the dot cross line breaks inside a row, and the lazy match stops at the
        // first closing tag, so each entry is one table row and each assertion ties an app name to
        // a status cell in that same row.
        var rows = System.Text.RegularExpressions.Regex.Matches(site.Html, "<tr[^>]*>(.*?)</tr>", System.Text.RegularExpressions.RegexOptions.Singleline)
            .Select(m => m.Groups[1].Value).ToArray();
        Assert.Contains(rows, r => r.Contains("portal-open") && r.Contains("<td>OK</td>"));
        Assert.Contains(rows, r => r.Contains("portal-closed") && r.Contains("<td>Not permitted</td>"));
    }

    [Fact]
    public void Portal_Opens_WhateverTheBrowsersFirstLanguage()
    {
        Idp.AddUser("sso-language");
        var site = Idp.SignIn("sso-language");
        // A weighted list, a wildcard and an unknown tag; WithHeader replaces the earlier value,
        // so each pass sends only one Accept-Language.
        foreach (var language in new[] { "de;q=0.9, en;q=0.8", "*", "xx-YY" })
        {
            // The session cookie from SignIn is kept, so each request reaches the portal without
            // signing in again.
            site.WithHeader("Accept-Language", language).Get("default.aspx");
            Assert.Contains("Welcome Test sso-language.", site.Messages());
        }
    }

    [Fact]
    public void WrongPassword_IsRefused()
    {
        Idp.AddUser("sso-wrongpw");
        var site = new SiteClient();
        // A new client carries no session, and the d parameter selects the tenant's login page.
        site.Get("SSOLogin.aspx?d=" + Idp.Domain);

        // PostBack resends the page's hidden fields with these values, and the button's name and
        // text pair is what makes the server run the login handler.
        site.PostBack(("tbxUser_Name", "sso-wrongpw"), ("tbxPassword", "Wrong1!x"), ("btnLogin", "Log in"));

        Assert.Contains("Login failed.", site.Messages());
        // Without the one-time code box, the page never moved on to the second step.
        Assert.DoesNotContain("tbxOTPPassword", site.Html);
    }

    [Fact]
    public void OtpSentBySmsAndByEmail_SignsIn()
    {
        Idp.AddUser("sso-sent");
        var site = Idp.ToSecondFactor("sso-sent");

        // ClickImage posts the .x and .y coordinates, the form in which the server sees an image
        // button click.
        site.ClickImage("btnSendSMSOTP");
        Assert.Contains("Sent. Enter the code you received.", site.Messages());
        // Last takes the newest SMS, since the log can hold earlier ones for this login.
        var sms = (string)Idp.Twilio("sso-sent").Last()["Body"];
        site.ClickImage("btnEMailOTP");
        Assert.Contains("Sent. Enter the code you received.", site.Messages());
        var mail = (string)Idp.Mails("sso-sent@localhost").Last()["body"];

        // each send makes a new code: the e-mailed one is the one that counts
        var code = System.Text.RegularExpressions.Regex.Match(mail, "\\d{6}").Value;
        // The SMS code has been replaced by the e-mailed one, so only its six-digit form is
        // checked.
        Assert.Matches("\\d{6}", sms);
        site.PostBack(("tbxOTPPassword", code), ("btnLogin", "Log in"));
        Assert.EndsWith("/default.aspx", site.Url);
    }

    [Fact]
    public void PushToThePhonesApp_IsPolledUntilApproved()
    {
        Idp.AddUser("sso-push");
        // A push token row for the user in tenant 1 gives the push delivery method a phone to send
        // to.
        Idp.Sql("INSERT INTO `MobilePushNotification` (`Partner Id`,`Push Type`,`Token`,`Partner User Id`) SELECT 1, 1, 'sso-phone', `Id` FROM `PartnerUser` WHERE `Login Name`='sso-push';");
        var site = Idp.ToSecondFactor("sso-push");

        var sent = site.PageMethod("SSOLogin.aspx", "SendPushMethod", "{\"deliveryMethod\":2}");
        Assert.Contains("\"errorCode\": 0", sent);
        // Polled before the phone answers, the status is expected to carry 9118 rather than 0.
        Assert.Contains("\"errorCode\": 9118", site.PageMethod("SSOLogin.aspx", "CheckPushStatusMethod"));

        // the phone answers through the 008 site's JSON door
        var requestId = Idp.Sql("SELECT `Push Token` FROM `PartnerUser` WHERE `Login Name`='sso-push';");
        // The answer carries the API credentials, the request id read from the user's row, and yes
        // to approve.
        var answer = new StringContent("{\"type\":\"receive_push_response\",\"spAccountLoginName\":\"" + Idp.ApiLogin + "\",\"spAccountLoginKey\":\"" + Idp.ApiKey
            + "\",\"authnUserReqId\":\"" + requestId + "\",\"response\":\"yes\"}", System.Text.Encoding.UTF8, "application/json");
        Assert.Contains("\"errorCode\": 0", new HttpClient().PostAsync("http://127.0.0.1:8080/AuthServer/REST/OATH/OATHServer.aspx", answer).Result.Content.ReadAsStringAsync().Result);

        // Once the push is approved, the status check returns 0 and the portal address the page's
        // script would go to; the test then requests that address itself.
        var status = site.PageMethod("SSOLogin.aspx", "CheckPushStatusMethod");
        Assert.Contains("\"errorCode\": 0", status);
        Assert.Contains("\"actionUrl\": \"/default.aspx\"", status);
        site.Get("default.aspx");
        Assert.EndsWith("/default.aspx", site.Url);
    }

    [Fact]
    public void DeniedPush_IsReportedOnce_ThenNoPushIsInProgress()
    {
        // The same flow runs on the desktop and the mobile page, each with its own login so the
        // two runs share no rows.
        foreach (var page in new[] { "SSOLogin.aspx", "mobile/SSOLogin.aspx" })
        {
            // the mobile page signs in administrators only
            var login = page.StartsWith("mobile") ? "sso-push-denied-m" : "sso-push-denied";
            Idp.AddUser(login, adminPrivilege: "Y");
            Idp.Sql($"INSERT INTO `MobilePushNotification` (`Partner Id`,`Push Type`,`Token`,`Partner User Id`) SELECT 1, 1, 'sso-phone-denied', `Id` FROM `PartnerUser` WHERE `Login Name`='{login}';");
            var site = Idp.ToSecondFactor(login, page);
            Assert.Contains("\"errorCode\": 0", site.PageMethod(page, "SendPushMethod", "{\"deliveryMethod\":2}"));

            // the phone denies the request through the 008 site's JSON door
            var requestId = Idp.Sql($"SELECT `Push Token` FROM `PartnerUser` WHERE `Login Name`='{login}';");
            var answer = new StringContent("{\"type\":\"receive_push_response\",\"spAccountLoginName\":\"" + Idp.ApiLogin + "\",\"spAccountLoginKey\":\"" + Idp.ApiKey
                + "\",\"authnUserReqId\":\"" + requestId + "\",\"response\":\"no\"}", System.Text.Encoding.UTF8, "application/json");
            // Only waits for the reply; the test does not check what the server returns.
            new HttpClient().PostAsync("http://127.0.0.1:8080/AuthServer/REST/OATH/OATHServer.aspx", answer).Wait();

            // the failure is told once; the failed request is then dropped, not checked again
            Assert.Contains("Push authentication failed.", site.PageMethod(page, "CheckPushStatusMethod"));
            // The second poll proves the denied request is gone.
            Assert.Contains("No push in progress", site.PageMethod(page, "CheckPushStatusMethod"));
        }
    }

    [Fact]
    public void MobileSignIn_LeadsToTheMobilePortal()
    {
        // Administrator rights let this user through the mobile login page.
        var userId = Idp.AddUser("sso-mobile", adminPrivilege: "Y");
        Idp.AddApp(userId, "mobile-app");
        var site = Idp.ToSecondFactor("sso-mobile", "mobile/SSOLogin.aspx");

        // Idp.Totp gives the code for the current time step of the user's device.
        site.PostBack(("tbxOTPPassword", Idp.Totp()), ("btnLogin", "Log in"));
        Assert.EndsWith("/default.aspx", site.Url);
        // Sign-in lands on the desktop portal, so the mobile portal is fetched with the same
        // session.
        site.Get("mobile/default.aspx");

        Assert.Contains("mobile-app", site.Html);
        Assert.Contains("<td>OK</td>", site.Html);
    }

    [Fact]
    public void MatrixCard_IsAskedForThreeCells_AndTheirValuesSignIn()
    {
        Idp.AddUser("sso-matrix");
        // Turns the user's device into a 2 by 3 card: rows A and B, values listed row by row, so
        // A1 holds 11 and B3 holds 23.
        Idp.Sql("UPDATE `Device` SET `Device Type`=6, `Secret Key`=NULL, `MatrixCardValue`='11-12-13-21-22-23', `MatrixRows`=2, `MatrixColumns`=3, `MatrixRowHeader`='AB' WHERE `Printed Serial Number`='PSN-sso-matrix';");
        var site = new SiteClient();
        site.Get("SSOLogin.aspx?d=" + Idp.Domain);

        site.PostBack(("tbxUser_Name", "sso-matrix"), ("tbxPassword", Idp.Password), ("btnLogin", "Log in"));
        // The group takes the three cell names, e.g. "A2 B1 A3"; the regex backtracks so the
        // trailing space stays outside the group, and Split gives exactly three names.
        var cells = System.Text.RegularExpressions.Regex.Match(site.Messages()[0], "cells ((?:[AB][1-3] ?){3}) of").Groups[1].Value.Split(' ');
        Assert.Equal(3, cells.Length);

        // the card holds row number and column number in each cell (A2 = 12)
        var answer = string.Concat(cells.Select(c => (c[0] == 'A' ? "1" : "2") + c[1]));
        site.PostBack(("tbxOTPPassword", answer), ("btnLogin", "Log in"));
        Assert.EndsWith("/default.aspx", site.Url);
    }

    [Fact]
    public void ExpiredPassword_GoesToChangePassword()
    {
        Idp.AddUser("sso-expired");
        // An expiry date one day in the past still lets the password and code steps pass.
        Idp.Sql("UPDATE `PartnerUser` SET `Password Expiration Date`=DATE_SUB(NOW(6), INTERVAL 1 DAY) WHERE `Login Name`='sso-expired';");
        var site = Idp.ToSecondFactor("sso-expired");

        site.PostBack(("tbxOTPPassword", Idp.Totp()), ("btnLogin", "Log in"));

        Assert.EndsWith("/ChangePassword.aspx", site.Url);
    }

    [Fact]
    public void ExpiredPassword_ThePortalSendsBackToChangePassword()
    {
        Idp.AddUser("sso-expired-portal");
        Idp.Sql("UPDATE `PartnerUser` SET `Password Expiration Date`=DATE_SUB(NOW(6), INTERVAL 1 DAY) WHERE `Login Name`='sso-expired-portal';");
        var site = Idp.ToSecondFactor("sso-expired-portal");
        site.PostBack(("tbxOTPPassword", Idp.Totp()), ("btnLogin", "Log in"));

        // Even when the portal is requested directly, the session with an expired password is sent
        // back to change it.
        site.Get("default.aspx");

        Assert.EndsWith("/ChangePassword.aspx", site.Url);
    }

    [Fact]
    public void MobileSessionToken_SignsIn()
    {
        // a mobile session token of the user (type Mobile, 1), such as the API's create_session_token makes for the mobile app
        var userId = Idp.AddUser("sso-token");
        var token = Guid.NewGuid().ToString("N");
        // Token type 1 with a 20-minute expiry, for the user just added.
        Idp.Sql($"INSERT INTO `PartnerUserSSOActivation` (`Partner Id`,`Partner User Id`,`SSO Name`,`SSO Mobile Session Token`,`Session Token Type`,`Session Token Expiration`) VALUES (1,{userId},'sso-token','{token}',1,DATE_ADD(NOW(6), INTERVAL 20 MINUTE));");

        var phone = new SiteClient();
        // A cookieless client signs in from the token alone.
        phone.Get("SSOLogin.aspx?sessionToken=" + token);

        Assert.EndsWith("/default.aspx", phone.Url);
        Assert.Contains("Welcome Test sso-token.", phone.Messages());
    }

    [Fact]
    public void SessionTokenOfThePasswordStep_DoesNotSignIn()
    {
        foreach (var page in new[] { "SSOLogin.aspx", "mobile/SSOLogin.aspx" })
        {
            // the token the page's script reads after the password alone (the mobile page signs in administrators only)
            var login = page.StartsWith("mobile") ? "sso-token-early-m" : "sso-token-early";
            Idp.AddUser(login, adminPrivilege: "Y");
            var site = Idp.ToSecondFactor(login, page);
            // The token is taken after the password step only, before any second factor.
            var token = site.PageMethod(page, "CreateFidoServerSessionToken");
            Assert.False(string.IsNullOrEmpty(token));

            var other = new SiteClient();
            other.Get(page + "?sessionToken=" + token);
            // A fresh client with that token neither reaches the portal nor gets a session, as the
            // next request shows.
            Assert.DoesNotContain("default.aspx", other.Url);
            other.Get("default.aspx");
            Assert.Contains("/SSOLogin.aspx", other.Url);
        }
    }

    [Fact]
    public void Portal_StartsAnAppInTheLauncher_AndLogsOff()
    {
        var userId = Idp.AddUser("sso-start");
        var appId = Idp.AddApp(userId, "start-app");
        var site = Idp.SignIn("sso-start");

        // Raise posts the event target and argument as __doPostBack would, and the page answers
        // with a script that opens the launcher.
        site.Raise("scriptEventCommand", "Start:" + appId);
        Assert.Contains("openWindow('SPLauncher.aspx', '_blank');", site.Html);

        // Logging off returns to the tenant's login page, and the portal then redirects there too.
        site.PostBack(("btnLogoff", "Log off"));
        Assert.EndsWith("/SSOLogin.aspx?d=" + Idp.Domain, site.Url);
        site.Get("default.aspx");
        Assert.Contains("/SSOLogin.aspx", site.Url);
    }

    [Fact]
    public void SingleFactor_OnlyForAnAdministratorWhoBypassesMfa()
    {
        Idp.AddUser("sso-bypass-user");
        Idp.AddUser("sso-bypass-admin", adminPrivilege: "Y");
        // Both users bypass MFA, so the only difference between them is the administrator flag.
        Idp.Sql("UPDATE `PartnerUser` SET `Bypass MFA`=1 WHERE `Login Name` IN ('sso-bypass-user','sso-bypass-admin');");

        var user = new SiteClient();
        user.Get("SSOLogin.aspx?d=" + Idp.Domain);
        user.PostBack(("tbxUser_Name", "sso-bypass-user"), ("tbxPassword", Idp.Password), ("btnLogin", "Log in"));
        Assert.Contains("Login failed: you are not authorised to sign in with a single factor.", user.Messages());

        var admin = new SiteClient();
        admin.Get("SSOLogin.aspx?d=" + Idp.Domain);
        admin.PostBack(("tbxUser_Name", "sso-bypass-admin"), ("tbxPassword", Idp.Password), ("btnLogin", "Log in"));
        Assert.EndsWith("/default.aspx", admin.Url);
    }

    [Fact]
    public void OcraToken_SeesTheServersCode_AndAnswersWithItsOwn()
    {
        // The server and client challenge keys differ, so swapping their order changes the
        // question.
        const string server = "3132333435363738393031323334353637383931", client = "3132333435363738393031323334353637383932";
        Idp.AddUser("sso-ocra");
        Idp.Sql($"UPDATE `Device` SET `OTP Type`=3, `Secret Key Challenge Server`='{server}', `Secret Key Challenge Client`='{client}' WHERE `Printed Serial Number`='PSN-sso-ocra';");

        var site = Idp.ToSecondFactor("sso-ocra", expected: "The server's code is ");

        // the question joins the 10-digit codes of the two challenge keys at the time step: client first for the
        // server's code, server first for the token's answer
        long step = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;
        string Ocra(string first, string second, long at) => Idp.OcraQn10(Idp.KeyHex, Idp.Hotp10(first, at) + Idp.Hotp10(second, at));
        // The page may have built its message in the previous 30-second window, so the code of
        // step or step - 1 is accepted.
        Assert.Contains(site.Messages()[0], new[] { step, step - 1 }.Select(at => "The server's code is " + Ocra(client, server, at) + ". Check it on your token, then enter the token's answer."));
        // The answer swaps the key order and uses the current step.
        site.PostBack(("tbxOTPPassword", Ocra(server, client, step)), ("btnLogin", "Log in"));
        Assert.EndsWith("/default.aspx", site.Url);
    }
}

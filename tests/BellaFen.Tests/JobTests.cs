/*
 * Drives the site's pages through SiteClient, which keeps its cookies and posts each page back
 * with that page's own form fields. Each test checks the result through the shown message bars,
 * the final URL, direct SQL through Door, or calls to Door.Api(). Most tests start from Password,
 * which creates the user and passes the password step, or from SignIn, which then posts the
 * token's first HOTP value and expects main.aspx. Each test method uses a login name of its own.
 * Mails are checked by reading, from the file SinkFile finds, the last line that names the
 * recipient.
 */
using System.Linq;
using QuariVo.Tests;
using Xunit;

namespace BellaFen.Tests
{
    /// <summary>
    /// The page jobs of the 010 site as a browser does them, against the running 008 server: each test
    /// gets its own user (password Secret1!, one HOTP token PSN-LOGIN / TOK-LOGIN of the RFC 4226 key).
    /// </summary>
    public class JobTests
    {
        /// <summary>default.aspx: the password step, leaving the page at the second factor.</summary>
        private static SiteClient Password(string login, short deviceType = 0)
        {
            // The GET must come before PostBack, because PostBack posts the fields of the current
            // Html back to the current Url, and both stay null until a page has been read.
            Door.AddUser(login, deviceType);
            var site = new SiteClient();
            site.Get("default.aspx");
            site.PostBack(("tbxUser_Name", login), ("tbxPassword", Door.Password), ("btnLogin", "Log in"));
            // The page stays on default.aspx for the OTP step, so the only sign that the password
            // was accepted is this message, and callers post tbxOTP to the same URL.
            Assert.Contains("Complete your login with a second factor.", site.Messages());
            return site;
        }

        /// <summary>default.aspx: password, then the typed OTP of the token, lands on main.aspx.</summary>
        private static SiteClient SignIn(string login, short deviceType = 0)
        {
            var site = Password(login, deviceType);
            // Hotp(0) is the token's value for counter 0, which a newly added token is expected to
            // accept.
            site.PostBack(("tbxOTP", Door.Hotp(0)), ("btnLogin", "Validate OTP"));
            Assert.EndsWith("main.aspx", site.Url);
            return site;
        }

        [Fact]
        public void SignIn_PasswordAndTypedOtp_ShowsTheTokens_WrongOtpIsRefused()
        {
            var site = SignIn("bf-signin");
            // The token list on main.aspx shows the printed serial number, PSN- followed by the
            // login.
            Assert.Contains("PSN-bf-signin", site.Html);

            // A second SiteClient has its own cookie container, so the wrong OTP is tried in a new
            // session while the first one stays signed in.
            var other = new SiteClient();
            other.Get("default.aspx");
            other.PostBack(("tbxUser_Name", "bf-signin"), ("tbxPassword", Door.Password), ("btnLogin", "Log in"));
            // The test expects this code to be refused with a message rather than redirected.
            other.PostBack(("tbxOTP", "000000"), ("btnLogin", "Validate OTP"));
            Assert.Contains("The OTP is not valid.", other.Messages());
        }

        [Fact]
        public void Pages_Open_WhateverTheBrowsersFirstLanguage()
        {
            var site = SignIn("bf-language");
            // Three header forms are tried: a weighted list with another language first, the
            // wildcard, and a region-qualified tag. Every page must still render under each of
            // them.
            foreach (var language in new[] { "de;q=0.9, en;q=0.8", "*", "xx-YY" })
            {
                // the signed-in page (spCommonPage.CheckSession), and the sign-in and recovery pages
                site.WithHeader("Accept-Language", language).Get("main.aspx");
                // WithHeader replaces the default header instead of adding to it, so each turn of
                // the loop sends only the current language.
                Assert.Contains("PSN-bf-language", site.Html);
                // A new client is used for each language, so the sign-in and recovery pages are
                // opened without a session.
                var other = new SiteClient().WithHeader("Accept-Language", language);
                other.Get("default.aspx");
                // Posting only the button, with no user name, must reach validation and show its
                // message under this header.
                other.PostBack(("btnLogin", "Log in"));
                Assert.Contains("Enter your user name.", other.Messages());
                // The same client is reused; Get updates Url, so the PostBack that follows goes to
                // forgotpassword.aspx.
                other.Get("forgotpassword.aspx");
                other.PostBack(("tbxEmail", "bf-language@localhost"), ("btnSend", "Send"));
                Assert.Contains("A recovery e-mail has been sent.", other.Messages());
            }
        }

        [Fact]
        public void SignIn_WithAnOtpSentByVoiceSmsAndEmail()
        {
            // Password stops at the second-factor step, where the three image buttons ask the
            // server to send an OTP.
            var site = Password("bf-sent");
            foreach (var button in new[] { "btnSendVoiceOTP", "btnSendSMSOTP", "btnEMailOTP" })
            {
                // ClickImage adds name.x and name.y to the post, which is how an image button's
                // click reaches the server.
                site.ClickImage(button);
                Assert.Contains("Sent. Enter the OTP you received.", site.Messages());
            }
            // The code is taken from the SendOTP column of the token's Device row. The test
            // expects the value left there after the last of the three sends to be accepted.
            var sent = Door.Sql("SELECT `SendOTP` FROM `Device` WHERE `Printed Serial Number`='PSN-bf-sent';");
            site.PostBack(("tbxOTP", sent), ("btnLogin", "Validate OTP"));
            Assert.EndsWith("main.aspx", site.Url);
        }

        /// <summary>
        /// Each case clicks one push button. The postback must not come back until the push is
        /// answered through the endpoint.
        /// </summary>
        [Theory]
        [InlineData("btSMSPush")]
        [InlineData("btPush")]
        public void Push_IsPolledUntilTheUserAnswers(string button)
        {
            var site = Password("bf-push");
            // Adds a phone push token for the user, linked through the user's PartnerUser Id, so
            // the site has a device to push to.
            Door.Sql("INSERT INTO `MobilePushNotification` (`Partner Id`,`Push Type`,`Token`,`Partner User Id`) SELECT 1, 1, 'phone-token', `Id` FROM `PartnerUser` WHERE `Login Name`='bf-push';");
            // The click runs on a task because its postback waits for the answer, while this
            // thread goes on to supply that answer.
            var pushing = System.Threading.Tasks.Task.Run(() => site.ClickImage(button));
            string requestId = string.Empty;
            // Polls up to 150 times, sleeping 200 ms after each check, which is about 30 s, until
            // the user's Push Token is set. COALESCE turns NULL into an empty string, so the loop
            // can test Length.
            for (var i = 0; i < 150 && requestId.Length == 0; i++, System.Threading.Thread.Sleep(200))
                requestId = Door.Sql("SELECT COALESCE(`Push Token`, '') FROM `PartnerUser` WHERE `Login Name`='bf-push';");
            // If the postback had already finished here, the page would have answered before the
            // push was approved.
            Assert.False(pushing.IsCompleted);
            // The JSON answer names the receive_push_response type, the API account from Door, the
            // request id read above and the response yes.
            var answer = new System.Net.Http.StringContent("{\"type\":\"receive_push_response\",\"spAccountLoginName\":\"" + Door.Login + "\",\"spAccountLoginKey\":\"" + Door.Key
                + "\",\"authnUserReqId\":\"" + requestId + "\",\"response\":\"yes\"}", System.Text.Encoding.UTF8, "application/json");
            // The reply text must contain errorCode 0, matched literally with one space after the
            // colon.
            Assert.Contains("\"errorCode\": 0", new System.Net.Http.HttpClient().PostAsync(Door.Endpoint, answer).Result.Content.ReadAsStringAsync().Result);
            // Wait returns false if the blocked postback has not finished within 30 s.
            Assert.True(pushing.Wait(30000));
            // The approved push completes the login.
            Assert.EndsWith("main.aspx", site.Url);
        }

        [Fact]
        public void ForgotPassword_MailsTheAccountSetupText_AndTheRecoveryLinkSetsANewPin()
        {
            // The user is created without signing in, because the recovery page is used without a
            // session.
            Door.AddUser("bf-forgot");
            var site = new SiteClient();
            site.Get("forgotpassword.aspx");
            site.PostBack(("tbxEmail", "bf-forgot@localhost"), ("btnSend", "Send"));
            Assert.Contains("A recovery e-mail has been sent.", site.Messages());

            // Takes the last line naming this address, so any earlier mails to it in the file are
            // ignored.
            var mail = System.IO.File.ReadAllLines(SinkFile()).Last(l => l.Contains("bf-forgot@localhost"));
            Assert.Contains("\"subject\": \"Password recovery\"", mail);
            // The match starts at forgotpassword_recovery.aspx and leaves out the host, so
            // site.Get resolves the link against the client's base address. The pattern ends at
            // the numeric mid.
            var link = System.Text.RegularExpressions.Regex.Match(mail, "forgotpassword_recovery\\.aspx\\?rid=[^&]+&mid=\\d+").Value;
            site.Get(link);
            // The new PIN is typed twice, and ValidateUser then confirms that the stored password
            // changed.
            site.PostBack(("tbxNewPassword", "975310"), ("tbxConfirmPassword", "975310"), ("btnSend", "Update"));
            Assert.Contains("Your password has been changed. You can log in now.", site.Messages());
            Assert.True(Door.Api().ValidateUser("bf-forgot", "975310", out _, out _));
        }

        [Fact]
        public void ForgotPassword_RecoveryLinkNamesTheConfiguredSiteAddress_NotTheRequestHost()
        {
            Door.AddUser("bf-forgothost");
            var site = new SiteClient();
            site.Get("forgotpassword.aspx");
            // FormFields supplies the page's hidden and input fields, so the raw POST carries the
            // same fields a PostBack would.
            var form = site.FormFields();
            form["tbxEmail"] = "bf-forgothost@localhost";
            form["btnSend"] = "Send";
            // The same page reached under another host name (as a proxy may forward it).
            var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, SiteClient.Site + "forgotpassword.aspx") { Content = new System.Net.Http.FormUrlEncodedContent(form) };
            request.Headers.Host = "selfservice.example";
            Assert.Contains("A recovery e-mail has been sent.", new System.Net.Http.HttpClient().SendAsync(request).Result.Content.ReadAsStringAsync().Result);

            var mail = System.IO.File.ReadAllLines(SinkFile()).Last(l => l.Contains("bf-forgothost@localhost"));
            // The link must use the site's own address, the same as SiteClient.Site, and not the
            // Host that was sent.
            Assert.Contains("http://127.0.0.1:8082/forgotpassword_recovery.aspx?rid=", mail);
            Assert.DoesNotContain("selfservice.example", mail);
        }

        /// <summary>The mails the SMTP sink stand-in (stubs/SmtpSink) recorded: .run/smtp-sink.jsonl of the repository.</summary>
        private static string SinkFile()
        {
            // Walks up from the test assembly's folder until one of them holds
            // .run/smtp-sink.jsonl. If no ancestor has it, dir ends up as null at the root and the
            // loop test then throws.
            var dir = new System.IO.DirectoryInfo(System.AppDomain.CurrentDomain.BaseDirectory);
            while (!System.IO.File.Exists(System.IO.Path.Combine(dir.FullName, ".run", "smtp-sink.jsonl")))
                dir = dir.Parent;
            return System.IO.Path.Combine(dir.FullName, ".run", "smtp-sink.jsonl");
        }

        [Fact]
        public void SignIn_WithExpiredPassword_GoesToThePinResetProvenByAnOtp()
        {
            Door.AddUser("bf-expired");
            // Sets the expiry date one day in the past, so the next password login meets an
            // expired password.
            Door.Sql("UPDATE `PartnerUser` SET `Password Expiration Date`=DATE_SUB(NOW(6), INTERVAL 1 DAY) WHERE `Login Name`='bf-expired';");
            var site = new SiteClient();
            site.Get("default.aspx");
            site.PostBack(("tbxUser_Name", "bf-expired"), ("tbxPassword", Door.Password), ("btnLogin", "Log in"));
            // Instead of the OTP step, the login goes to changepasswordo.aspx. The reset there
            // needs the new PIN twice and a current OTP of the token.
            Assert.EndsWith("changepasswordo.aspx", site.Url);
            Assert.Contains("You must change your PIN.", site.Messages());
            site.PostBack(("tbxNewPassword", "135724"), ("tbxConfirmPassword", "135724"), ("tbxOtp", Door.Hotp(0)), ("btnAction", "Reset"));
            Assert.Contains("Your PIN has been changed.", site.Messages());
            // The Login Password column is read back and must equal the new PIN exactly as it was
            // typed.
            Assert.Equal("135724", Door.Sql("SELECT `Login Password` FROM `PartnerUser` WHERE `Login Name`='bf-expired';"));
        }

        [Fact]
        public void SignIn_WithSessionToken_AndUserWithoutTokensNeedsNoSecondFactor()
        {
            Door.AddUser("bf-token");
            // ValidateUser gives a session token through its first out parameter. Passing that
            // token in the query string of default.aspx signs the user in without the form.
            Assert.True(Door.Api().ValidateUser("bf-token", Door.Password, out var sessionToken, out _));
            var site = new SiteClient();
            // EscapeDataString keeps any reserved characters in the token from breaking the query
            // string.
            site.Get("default.aspx?sessionToken=" + System.Uri.EscapeDataString(sessionToken));
            Assert.EndsWith("main.aspx", site.Url);

            // Removes the user's only token before the second login.
            Door.Sql("DELETE FROM `Device` WHERE `Printed Serial Number`='PSN-bf-token';");
            site = new SiteClient();
            site.Get("default.aspx");
            site.PostBack(("tbxUser_Name", "bf-token"), ("tbxPassword", Door.Password), ("btnLogin", "Log in"));
            // Policy 0 (Server.2FARequired unset) lets the user decide: without an enabled token the password is enough.
            Assert.EndsWith("main.aspx", site.Url);
        }

        [Fact]
        public void SignIn_ReturnsToThePageThatSentTheUserToSignIn()
        {
            Door.AddUser("bf-return");
            var site = new SiteClient();
            // A signed-in page opened without a session redirects to default.aspx. The client
            // follows the redirect, so Url ends there.
            site.Get("changepasswordo.aspx");
            Assert.EndsWith("default.aspx", site.Url);
            site.PostBack(("tbxUser_Name", "bf-return"), ("tbxPassword", Door.Password), ("btnLogin", "Log in"));
            site.PostBack(("tbxOTP", Door.Hotp(0)), ("btnLogin", "Validate OTP"));
            // After both factors, the login must land back on the page that was first asked for.
            Assert.EndsWith("changepasswordo.aspx", site.Url);
        }

        [Fact]
        public void Main_NewSoftToken_Disable_Delete_Logout()
        {
            var site = SignIn("bf-main");
            // The new soft token joins the one Door.AddUser made, so the API sees two devices.
            site.PostBack(("btnNew", "New soft token"));
            Assert.Contains("A new token has been added to your account.", site.Messages());
            Assert.Equal(2, Door.Api().FindUser("bf-main").Devices.Length);

            site.PostBack(("btnDisable", "Disable device"));
            Assert.Contains("The token has been disabled.", site.Messages());
            // The same button is posted with its two captions, first disabling and then enabling
            // the selected token.
            site.PostBack(("btnDisable", "Enable device"));
            Assert.Contains("The token has been enabled.", site.Messages());
            site.PostBack(("btnDeleteToken", "Delete device"));
            // The deletion message names the token, so only its ending is checked. One device is
            // left afterwards.
            Assert.Contains(site.Messages(), m => m.EndsWith("has been deleted."));
            Assert.Single(Door.Api().FindUser("bf-main").Devices);

            // Adding an offline token and a security key token brings the list to three. The API
            // must show a device of type 12 among them.
            site.PostBack(("btnOffline", "New offline token"));
            site.PostBack(("btnNewFidoU2F", "New security key token"));
            Assert.Contains(Door.Api().FindUser("bf-main").Devices, d => d.DeviceType == 12);
            site.PostBack(("btnRefreshTokenList", "Refresh"));
            // Refresh reloads the grid, and its footer must count all three tokens.
            Assert.Contains("Showing 3 of 3 tokens", site.Html);
            // An ASP.NET page method wraps its result in a d member, so a string result starts
            // with "d":".
            Assert.Contains("\"d\":\"", site.PageMethod("main.aspx", "CreateFidoServerSessionToken"));

            site.PostBack(("btnLogout", "Log off"));
            // Log off goes back to default.aspx with the login name in the query string.
            Assert.Contains("default.aspx?u=bf-main", site.Url);
        }

        [Fact]
        public void Main_Refresh_AfterTheAccountIsRemoved_ShowsTheErrorAndKeepsThePage()
        {
            var site = SignIn("bf-refresh");
            // Deletes the user's token and account behind the open session, so the refresh meets a
            // missing account.
            Door.Sql("DELETE FROM `Device` WHERE `Printed Serial Number`='PSN-bf-refresh'; DELETE FROM `PartnerUser` WHERE `Login Name`='bf-refresh';");
            site.PostBack(("btnRefreshTokenList", "Refresh"));
            // The refresh must show an error while the grid keeps its earlier rows. A second
            // refresh must leave the page intact as well.
            Assert.NotEmpty(site.Messages());
            Assert.Contains("PSN-bf-refresh", site.Html);
            site.PostBack(("btnRefreshTokenList", "Refresh"));
            Assert.Contains("PSN-bf-refresh", site.Html);
        }

        [Fact]
        public void Main_SecurityKeyGrid_RenameAndDeleteDialogs()
        {
            // The type 12 token gets OTP Type 25. A DeviceFIDOApp row is then linked to it through
            // the token's user and device ids, and the second SELECT returns that row's new Id.
            var site = SignIn("bf-keys", deviceType: 12);
            Door.Sql("UPDATE `Device` SET `OTP Type`=25 WHERE `Printed Serial Number`='PSN-bf-keys';");
            var keyId = Door.Sql(@"INSERT INTO `DeviceFIDOApp` (`Partner Id`,`Partner User Id`,`Device Id`,`KeyHandleB64`,`AppIdECC256PublicCertB64`,`AppId Friendly Name`,`Version`,`State`,`User Defined Name`)
                SELECT 1, `Assigned Partner User Id`, `Id`, 'kh-bf-keys', 'Key A', 'http://127.0.0.1:8082', 'U2F_V2', -1, 'Key A' FROM `Device` WHERE `Printed Serial Number`='PSN-bf-keys';
                SELECT LAST_INSERT_ID();");

            // Raise posts scriptEventCommand with Edit: and the key's id, as __doPostBack would,
            // to open the rename dialog.
            site.Raise("scriptEventCommand", "Edit:" + keyId);
            Assert.Matches("id=\"dlgSecurityKeyName\"[^>]*>", site.Html);
            // The dialog tag must be present without display:none, which means it is shown.
            Assert.DoesNotMatch("id=\"dlgSecurityKeyName\"[^>]*display:none", site.Html);
            // Controls inside the dialog are posted under the dialog's id, joined to the control's
            // name by $.
            site.PostBack(("dlgSecurityKeyName$tbxSecurityKeyName", "Key B"), ("dlgSecurityKeyName$btnSetSecurityKeyName", "OK"));
            Assert.Equal("Key B", Door.Sql("SELECT `User Defined Name` FROM `DeviceFIDOApp` WHERE `Id`=" + keyId + ";"));
            Assert.Matches("<td>Key B</td>", site.Html);

            Door.Sql("UPDATE `DeviceFIDOApp` SET `AppIdECC256PublicCertB64`='Key B' WHERE `Id`=" + keyId + ";");
            // Delete: and the id first shows the confirmation. The row is removed only after the
            // dialog's OK is posted.
            site.Raise("scriptEventCommand", "Delete:" + keyId);
            Assert.Contains("Delete this security key?", site.Html);
            site.PostBack(("DeleteDialog$btnConfirm", "OK"));
            // The COUNT(*) result is read back as text, so no row left means the string 0.
            Assert.Equal("0", Door.Sql("SELECT COUNT(*) FROM `DeviceFIDOApp` WHERE `Id`=" + keyId + ";"));
        }

        [Fact]
        public void Activate_SoftToken_ShowsQrCodeAndInstantLink_SendsActivationSms_AndVerifiesAnOtp()
        {
            // The token gets device type 9, and activate.aspx is opened by its token id without
            // signing in.
            Door.AddUser("bf-activate", deviceType: 9);
            var site = new SiteClient();
            site.Get("activate.aspx?tokenId=TOK-bf-activate");
            site.PostBack(("btnAction", "Activate device"));
            // The QR code is embedded as a PNG data URI, and the instant link uses the site's
            // address.
            Assert.Contains("id=\"ImgQRCode\" src=\"data:image/png;base64,", site.Html);
            Assert.Contains("http://127.0.0.1:8082/activate.aspx?tokenId=", site.Html);
            site.ClickImage("btnSendKeyCodeSMS");
            Assert.Contains("The activation SMS has been sent.", site.Messages());
            // Hotp(0) is the value that verifies the activation.
            site.PostBack(("tbxOtp", Door.Hotp(0)), ("btnVerify", "Verify OTP"));
            Assert.Contains("The OTP is valid: your token is activated.", site.Messages());
        }

        [Fact]
        public void Register_HardTokenActivatesWithTwoOtps()
        {
            Door.AddUser("bf-register");
            // Clears the token's Provision Date before it is registered.
            Door.Sql("UPDATE `Device` SET `Provision Date`=NULL WHERE `Printed Serial Number`='PSN-bf-register';");
            var site = new SiteClient();
            site.Get("register.aspx?psn=PSN-bf-register");
            // The two OTPs are the values for counters 0 and 1, posted as a consecutive pair.
            site.PostBack(("tbxLogin_NameData", "bf-register"), ("tbxOtp", Door.Hotp(0)), ("tbxOtp2", Door.Hotp(1)), ("btnAction", "Register device"));
            Assert.Contains("The token is activated.", site.Messages());
        }

        [Fact]
        public void SyncToken_ResynchronizesTheSelectedToken()
        {
            var site = SignIn("bf-sync");
            site.PostBack(("btnSyncToken", "Synchronize token"));
            Assert.EndsWith("synctoken.aspx", site.Url);
            // Posts the consecutive values for counters 30 and 31, ahead of counter 0, which
            // SignIn used, as the pair that resynchronizes the token.
            site.PostBack(("tbxConfirmOtp", Door.Hotp(30)), ("tbxConfirmOtp2", Door.Hotp(31)), ("btnAction", "Synchronize"));
            Assert.Contains("Token PSN-bf-sync is synchronized.", site.Messages());
        }

        [Fact]
        public void ChangePassword_SetsTheNewPin()
        {
            var site = SignIn("bf-password");
            site.Get("changepassword.aspx");
            site.PostBack(("tbxCurrentPassword", Door.Password), ("tbxNewPassword", "246813"), ("tbxConfirmPassword", "246813"), ("btnAction", "Change password"));
            Assert.Contains("Your PIN has been changed.", site.Messages());
            Assert.True(Door.Api().ValidateUser("bf-password", "246813", out _, out _));
        }

        [Fact]
        public void ChangePassword_WithAWrongCurrentPin_IsRefused()
        {
            var site = SignIn("bf-password-wrong");
            site.Get("changepassword.aspx");
            // With a wrong current PIN there is no success message, and the old password must
            // still validate.
            site.PostBack(("tbxCurrentPassword", "864200"), ("tbxNewPassword", "246813"), ("tbxConfirmPassword", "246813"), ("btnAction", "Change password"));
            Assert.DoesNotContain("Your PIN has been changed.", site.Messages());
            Assert.True(Door.Api().ValidateUser("bf-password-wrong", Door.Password, out _, out _));
        }
    }
}

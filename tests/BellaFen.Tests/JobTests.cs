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
        /// <summary>default.aspx: password, then the typed OTP of the token, lands on main.aspx.</summary>
        private static SiteClient SignIn(string login, short deviceType = 0)
        {
            Door.AddUser(login, deviceType);
            var site = new SiteClient();
            site.Get("default.aspx");
            site.PostBack(("tbxUser_Name", login), ("tbxPassword", Door.Password), ("btnLogin", "Log in"));
            Assert.Contains("Complete your login with a second factor.", site.Messages());
            site.PostBack(("tbxOTP", Door.Hotp(0)), ("btnLogin", "Validate OTP"));
            Assert.EndsWith("main.aspx", site.Url);
            return site;
        }

        [Fact]
        public void SignIn_PasswordAndTypedOtp_ShowsTheTokens_WrongOtpIsRefused()
        {
            var site = SignIn("bf-signin");
            Assert.Contains("PSN-bf-signin", site.Html);

            var other = new SiteClient();
            other.Get("default.aspx");
            other.PostBack(("tbxUser_Name", "bf-signin"), ("tbxPassword", Door.Password), ("btnLogin", "Log in"));
            other.PostBack(("tbxOTP", "000000"), ("btnLogin", "Validate OTP"));
            Assert.Contains("The OTP is not valid.", other.Messages());
        }

        [Fact]
        public void SignIn_WithSessionToken_AndPolicyRefusesUserWithoutTokens()
        {
            Door.AddUser("bf-token");
            Assert.True(Door.Api().ValidateUser("bf-token", Door.Password, out var sessionToken, out _));
            var site = new SiteClient();
            site.Get("default.aspx?sessionToken=" + System.Uri.EscapeDataString(sessionToken));
            Assert.EndsWith("main.aspx", site.Url);

            Door.Sql("DELETE FROM `Device` WHERE `Printed Serial Number`='PSN-bf-token';");
            site = new SiteClient();
            site.Get("default.aspx");
            site.PostBack(("tbxUser_Name", "bf-token"), ("tbxPassword", Door.Password), ("btnLogin", "Log in"));
            Assert.Contains("Login is not permitted: the account has no enabled second factor.", site.Messages());
        }

        [Fact]
        public void Main_NewSoftToken_Disable_Delete_Logout()
        {
            var site = SignIn("bf-main");
            site.PostBack(("btnNew", "New soft token"));
            Assert.Contains("A new token has been added to your account.", site.Messages());
            Assert.Equal(2, Door.Api().FindUser("bf-main").Devices.Length);

            site.PostBack(("btnDisable", "Disable device"));
            Assert.Contains("The token has been disabled.", site.Messages());
            site.PostBack(("btnDeleteToken", "Delete device"));
            Assert.Contains(site.Messages(), m => m.EndsWith("has been deleted."));
            Assert.Single(Door.Api().FindUser("bf-main").Devices);

            site.PostBack(("btnLogout", "Log off"));
            Assert.Contains("default.aspx?u=bf-main", site.Url);
        }

        [Fact]
        public void Activate_SoftToken_ShowsQrCode_AndVerifiesAnOtp()
        {
            Door.AddUser("bf-activate", deviceType: 8);
            var site = new SiteClient();
            site.Get("activate.aspx?tokenId=TOK-bf-activate");
            site.PostBack(("btnAction", "Activate device"));
            Assert.Contains("id=\"ImgQRCode\"", site.Html);
            site.PostBack(("tbxOtp", Door.Hotp(0)), ("btnVerify", "Verify OTP"));
            Assert.Contains("The OTP is valid: your token is activated.", site.Messages());
        }

        [Fact]
        public void Register_HardTokenActivatesWithTwoOtps()
        {
            Door.AddUser("bf-register");
            Door.Sql("UPDATE `Device` SET `Provision Date`=NULL WHERE `Printed Serial Number`='PSN-bf-register';");
            var site = new SiteClient();
            site.Get("register.aspx?psn=PSN-bf-register");
            site.PostBack(("tbxLogin_NameData", "bf-register"), ("tbxOtp", Door.Hotp(0)), ("tbxOtp2", Door.Hotp(1)), ("btnAction", "Register device"));
            Assert.Contains("The token is activated.", site.Messages());
        }

        [Fact]
        public void SyncToken_ResynchronizesTheSelectedToken()
        {
            var site = SignIn("bf-sync");
            site.PostBack(("btnSyncToken", "Synchronize token"));
            Assert.EndsWith("synctoken.aspx", site.Url);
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
    }
}

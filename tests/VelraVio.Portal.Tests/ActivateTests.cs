using System.Security.Cryptography;

namespace VelraVio.Portal.Tests;

/// <summary>
/// The pages a token's user opens without signing in: token activation (activate.aspx) with its QR code, the QR image
/// (chartqr.aspx), the app installation pages and Apple's well-known page.
/// </summary>
public class ActivateTests
{
    private const string KeyHex = "3132333435363738393031323334353637383930";

    [Fact]
    public void A_user_activates_an_authenticator_token_with_its_code()
    {
        string domain = "act-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        int partnerId = PortalClient.CreateTenant(domain);
        // An end user's authenticator app token (TOTP, 30 s), not provisioned yet.
        PortalClient.Sql($@"INSERT INTO `PartnerUser` (`Partner Id`,`Login Name`,`Created Date`) VALUES ({partnerId},'user-{domain}',NOW(6));
            INSERT INTO `Device` (`Partner Id`,`OTP Length`,`Secret Key`,`OTP Type`,`Printed Serial Number`,`Assigned Partner User Id`,`Starting Counter`,`Next Counter`,
              `OTP Window Size`,`Time Drift`,`Unique Identifier`,`Device Type`,`Status`,`Failed OTP Requests`)
              VALUES ({partnerId},6,'{KeyHex}',1,'PSN-{domain}',LAST_INSERT_ID(),'0','0',30,2,'ACT-{domain}',8,0,0);");
        PortalClient browser = new PortalClient(PortalClient.TestSite);
        browser.Get("activate.aspx");

        // A wrong activation code is refused.
        browser.Click("btnAction", ("tbxDeviceActivationId", "ACT-none"));
        Assert.Contains("The activation code is not valid.", browser.Messages());

        // The right one shows the QR code of the token's key (named by its serial number).
        browser.Click("btnAction", ("tbxDeviceActivationId", "ACT-" + domain));
        Assert.Contains("Scan the QR code with the app.", browser.Messages());
        Assert.Matches("<img[^>]*id=\"[^\"]*ImgQRCode\"[^>]*src=\"data:image/png;base64,", browser.Html);
        Assert.Matches("<input(?=[^>]*name=\"[^\"]*tbxAccountName\")[^>]*value=\"PSN-" + domain + "\"", browser.Html);

        // A wrong code, then the app's current one.
        browser.Click("btnVerify", ("tbxOtp", "000000"));
        Assert.Contains("The code is not valid.", browser.Messages());
        browser.Click("btnVerify", ("tbxOtp", Totp()));
        Assert.Contains("The token is activated. You can now close this window", browser.Messages());
    }

    [Fact]
    public void The_qr_image_and_the_app_pages_are_served_without_a_session()
    {
        PortalClient browser = new PortalClient(PortalClient.TestSite);

        // The QR code of a text as a PNG image.
        browser.Get("chartqr.aspx?chl=" + Uri.EscapeDataString("otpauth://totp/Test:me?secret=GEZDGNBVGY3TQOJQ"));
        Assert.Equal("image/png", browser.ContentType);
        Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, browser.Body.Take(4).ToArray());

        // The pages the phone's provisioning links open.
        foreach (string page in new[] { "otaprovisioninstructions.aspx", "oathotaprovisionauth/default.aspx", "otppushotaauthprovision/default.aspx", "pushotaauthprovision/default.aspx" })
        {
            browser.Get(page);
            Assert.Equal(System.Net.HttpStatusCode.OK, browser.Status);
            Assert.Contains("Install the app on your phone to finish setting up your token.", browser.PageText());
        }
        browser.Get("apple_well_known/WebForm1.aspx");
        Assert.Equal(System.Net.HttpStatusCode.OK, browser.Status);
    }

    [Fact]
    public void The_downloads_page_lists_the_products_for_an_admin()
    {
        string domain = "dl-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        int adminId = PortalClient.CreateAdmin(PortalClient.CreateTenant(domain), "admin-" + domain);
        PortalClient portal = new PortalClient(adminId);

        portal.Get("downloads.aspx");

        Assert.Equal("Downloads", portal.TextOf("lblPageHeader"));
        Assert.Equal("Desktop token", portal.TextOf("lblSPDD"));
    }

    /// <summary>The TOTP code of the test key now (30-second steps from 0).</summary>
    private static string Totp()
    {
        byte[] message = BitConverter.GetBytes(DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30);
        Array.Reverse(message);
        byte[] hash = HMACSHA1.HashData(Convert.FromHexString(KeyHex), message);
        int offset = hash[^1] & 0x0f;
        long binary = ((hash[offset] & 0x7f) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
        return (binary % 1000000).ToString("D6");
    }
}

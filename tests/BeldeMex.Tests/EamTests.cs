using System.Net;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Web;

namespace BeldeMex.Tests;

/// <summary>
/// The Microsoft Entra external authentication method of the 009 site (/eam/system/...): the test plays Entra (its
/// metadata and keys on a listener, its signed request objects) and the user, who gives only the second factor.
/// </summary>
public class EamTests
{
    [Fact]
    public void RequestObject_SecondFactorOnSsoLogin_IdTokenPostedBackToEntra_ReplayAndUnlistedRedirectRefused()
    {
        using var entra = new Entra();
        Entra.Save(true);
        // the tenant's SSO certificate signs the id token
        ServiceProvider.EnsureIdpCertificate();
        string login = "eam-" + Guid.NewGuid().ToString("N")[..10];
        Idp.AddUser(login);

        // discovery names the authorize endpoint and the keys under the tenant's EAM issuer
        var discovery = JsonNode.Parse(new HttpClient().GetStringAsync(SiteClient.Site + "eam/system/.well-known/openid-configuration").Result);
        Assert.Equal(SiteClient.Site + "eam/system", (string)discovery["issuer"]);
        Assert.Equal(SiteClient.Site + "eam/system/authorize", (string)discovery["authorization_endpoint"]);

        // Entra's signed request object: the sign-in asks for the second factor only
        string nonce = Guid.NewGuid().ToString("N");
        string request = entra.SignRequest(login, nonce);
        var site = new SiteClient();
        site.Get("eam/system/authorize?request=" + request);
        Assert.Contains("/SSOLogin.aspx", site.Url);
        Assert.Contains("Enter the one-time code of your token.", site.Messages());
        site.PostBack(("tbxOTPPassword", Idp.Totp()), ("btnLogin", "Log in"));

        // the callback posts the signed id_token, with Entra's state, to Entra's redirect URI
        Assert.EndsWith("/Eam/EamCallback.aspx", site.Url);
        Assert.Equal(Entra.RedirectUri, HttpUtility.HtmlDecode(Regex.Match(site.Html, "<form method=\"post\" action=\"([^\"]*)\"").Groups[1].Value));
        Assert.Contains("name=\"state\" value=\"entra-state\"", site.Html);
        string idToken = Regex.Match(site.Html, "name=\"id_token\" value=\"([^\"]*)\"").Groups[1].Value;
        var claims = RelyingParty.Verify(idToken, "eam/system/jwks");
        Assert.Equal(SiteClient.Site + "eam/system", (string)claims["iss"]);
        Assert.Equal(Entra.ClientId, (string)claims["aud"]);
        Assert.Equal(login, (string)claims["sub"]);
        Assert.Equal(nonce, (string)claims["nonce"]);
        Assert.Equal("possessionorinherence", (string)claims["acr"]);
        Assert.Equal(new[] { "otp" }, claims["amr"].AsArray().Select(v => (string)v));

        // the same request object again, and one for a redirect URI that is not allow-listed: both refused
        var http = new HttpClient { BaseAddress = new Uri(SiteClient.Site) };
        var replay = http.GetAsync("eam/system/authorize?request=" + request).Result;
        Assert.Equal(HttpStatusCode.BadRequest, replay.StatusCode);
        Assert.Contains("already been processed", replay.Content.ReadAsStringAsync().Result);
        var unlisted = http.GetAsync("eam/system/authorize?request=" + entra.SignRequest(login, nonce, "https://evil.test/cb")).Result;
        Assert.Equal(HttpStatusCode.BadRequest, unlisted.StatusCode);
        Assert.Contains("not allow-listed", unlisted.Content.ReadAsStringAsync().Result);
    }

    [Fact]
    public void TheTenantsSavedRow_TakesEffect_DisabledRefusesAuthorize()
    {
        // saved on, the tenant's EAM answers; saved off, its authorize is refused as an unknown endpoint
        var http = new HttpClient { BaseAddress = new Uri(SiteClient.Site) };
        Entra.Save(true);
        Assert.Equal(HttpStatusCode.OK, http.GetAsync("eam/system/.well-known/openid-configuration").Result.StatusCode);
        Entra.Save(false);
        Assert.Equal(HttpStatusCode.NotFound, http.GetAsync("eam/system/authorize").Result.StatusCode);
    }
}

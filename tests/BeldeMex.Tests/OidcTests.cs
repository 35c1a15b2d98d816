using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;

namespace BeldeMex.Tests;

/// <summary>
/// The OpenID Connect provider of the 009 site (/oidc/system/...): the test plays the relying party, its browser
/// session signs in on SSOLogin.aspx, and its back channel calls the token and userinfo endpoints.
/// </summary>
public class OidcTests
{
    private static string NewLogin() => "oidc-" + Guid.NewGuid().ToString("N")[..10];

    /// <summary>A user signed in through the authorize request of the client; the code the browser came back with.</summary>
    private static (SiteClient Site, string Code) SignInForCode(RelyingParty client, string login)
    {
        var site = new SiteClient();
        client.Authorize(site);
        RelyingParty.SignIn(site, login);
        return (site, client.Callback(site)["code"]);
    }

    [Fact]
    public void CodeFlow_DiscoveryAuthorizeSignInAndTokens_IdTokenVerifiesWithNonceAcrAmr_UserInfoAnswers()
    {
        // discovery names the endpoints under the tenant's issuer
        var discovery = JsonNode.Parse(new HttpClient().GetStringAsync(SiteClient.Site + "oidc/system/.well-known/openid-configuration").Result);
        Assert.Equal(RelyingParty.Issuer, (string)discovery["issuer"]);
        Assert.Equal(RelyingParty.Issuer + "/token", (string)discovery["token_endpoint"]);
        Assert.Equal(RelyingParty.Issuer + "/jwks", (string)discovery["jwks_uri"]);

        // authorize → sign-in (password, TOTP) → the callback's code at the redirect URI
        string login = NewLogin();
        Idp.AddUser(login);
        var client = new RelyingParty();
        var (_, code) = SignInForCode(client, login);

        // the code for tokens, the client authenticated by Basic
        var (status, body) = client.Exchange(code, basic: true);
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("Bearer", (string)body["token_type"]);
        Assert.NotNull(body["refresh_token"]);
        var idToken = RelyingParty.Verify((string)body["id_token"], "oidc/system/jwks");
        Assert.Equal(RelyingParty.Issuer, (string)idToken["iss"]);
        Assert.Equal(client.ClientId, (string)idToken["aud"]);
        Assert.Equal(login, (string)idToken["sub"]);
        Assert.Equal(client.Nonce, (string)idToken["nonce"]);
        Assert.Equal(RelyingParty.AcrMultiFactor, (string)idToken["acr"]);
        Assert.Equal(new[] { "pwd", "otp", "mfa" }, idToken["amr"].AsArray().Select(v => (string)v));
        Assert.NotNull(idToken["auth_time"]);
        Assert.NotNull(idToken["sid"]);

        // userinfo answers the access token with the user's profile and e-mail; a forged token is refused
        string accessToken = (string)body["access_token"];
        RelyingParty.Verify(accessToken, "oidc/system/jwks");
        var (infoStatus, info) = client.UserInfo(accessToken);
        Assert.Equal(HttpStatusCode.OK, infoStatus);
        var claims = JsonNode.Parse(info);
        Assert.Equal(login, (string)claims["sub"]);
        Assert.Equal(login + "@localhost", (string)claims["email"]);
        Assert.Equal("Test", (string)claims["given_name"]);
        Assert.Equal(HttpStatusCode.Unauthorized, client.UserInfo(accessToken[..^4] + "AAAA").Status);
    }

    [Fact]
    public void AuthorizationCode_WrongVerifierRefused_FormAuthExchanges_ClaimsRequestAnswered_ReuseRefusedAndRevokesItsAccessToken()
    {
        // scope openid alone, but the claims parameter asks userinfo for the phone number
        string login = NewLogin();
        Idp.AddUser(login);
        var client = new RelyingParty();
        var site = new SiteClient();
        client.Authorize(site, scope: "openid", claims: "{\"userinfo\":{\"phone_number\":null}}");
        RelyingParty.SignIn(site, login);
        string code = client.Callback(site)["code"];

        // a wrong PKCE verifier is refused and leaves the code unused
        var wrong = client.Token(false, ("grant_type", "authorization_code"), ("code", code), ("redirect_uri", RelyingParty.RedirectUri), ("code_verifier", "x" + client.Verifier));
        Assert.Equal(HttpStatusCode.BadRequest, wrong.Status);
        Assert.Equal("invalid_grant", (string)wrong.Body["error"]);

        // the client's id and secret in the form
        var (status, body) = client.Exchange(code, basic: false);
        Assert.Equal(HttpStatusCode.OK, status);
        string accessToken = (string)body["access_token"];
        var (infoStatus, info) = client.UserInfo(accessToken);
        Assert.Equal(HttpStatusCode.OK, infoStatus);
        var claims = JsonNode.Parse(info);
        Assert.Equal(Idp.Sql($"SELECT `Cell Phone` FROM `PartnerUser` WHERE `Login Name`='{login}';"), (string)claims["phone_number"]);
        Assert.Null(claims["email"]);

        // the code a second time: refused, and the access token issued for it no longer opens userinfo
        var (againStatus, again) = client.Exchange(code, basic: false);
        Assert.Equal(HttpStatusCode.BadRequest, againStatus);
        Assert.Equal("invalid_grant", (string)again["error"]);
        var (revokedStatus, revoked) = client.UserInfo(accessToken);
        Assert.Equal(HttpStatusCode.Unauthorized, revokedStatus);
        Assert.Contains("revoked", revoked);
    }

    [Fact]
    public void PublicClient_RefreshRotates_ReusedRefreshTokenRevokesTheChain()
    {
        string login = NewLogin();
        Idp.AddUser(login);
        var client = new RelyingParty(confidential: false);
        var (_, code) = SignInForCode(client, login);

        // a public client sends its id only
        var (status, body) = client.Exchange(code, basic: false);
        Assert.Equal(HttpStatusCode.OK, status);
        string first = (string)body["refresh_token"];

        // refresh: new tokens and a new refresh token
        var refreshed = client.Token(false, ("grant_type", "refresh_token"), ("refresh_token", first));
        Assert.Equal(HttpStatusCode.OK, refreshed.Status);
        string second = (string)refreshed.Body["refresh_token"];
        Assert.NotEqual(first, second);
        Assert.Equal(login, (string)RelyingParty.Verify((string)refreshed.Body["id_token"], "oidc/system/jwks")["sub"]);

        // the replaced token again: refused, and the whole chain with it, so the newer one is refused too
        var reused = client.Token(false, ("grant_type", "refresh_token"), ("refresh_token", first));
        Assert.Equal(HttpStatusCode.BadRequest, reused.Status);
        Assert.Equal("invalid_grant", (string)reused.Body["error"]);
        Assert.Equal(HttpStatusCode.BadRequest, client.Token(false, ("grant_type", "refresh_token"), ("refresh_token", second)).Status);
    }

    [Fact]
    public void PromptNone_WithoutSession_ReturnsLoginRequiredToTheClient()
    {
        var client = new RelyingParty();
        var site = new SiteClient();
        client.Authorize(site, prompt: "none");
        Assert.Equal("login_required", client.Callback(site)["error"]);
    }

    [Fact]
    public void Consent_AskedThenRecorded_NotAskedAgain_DenyReturnsAccessDenied()
    {
        string login = NewLogin();
        Idp.AddUser(login);
        var client = new RelyingParty(requireConsent: true);

        // after the sign-in the client's consent page, listing the scopes asked for
        var site = new SiteClient();
        client.Authorize(site);
        RelyingParty.SignIn(site, login);
        Assert.EndsWith("/Oidc/OidcConsent.aspx", site.Url);
        Assert.Contains("Test app " + client.ClientId, site.Html);
        Assert.Contains("openid profile email offline_access", site.Html);

        // Allow records the grant and the callback issues the code
        site.PostBack(("btnAllow", "Allow"));
        Assert.NotNull(client.Callback(site)["code"]);
        Assert.Equal("openid profile email offline_access",
            Idp.Sql($"SELECT `GrantedScopes` FROM `OidcConsentGrant` WHERE `ClientId`='{client.ClientId}' AND `Subject`='{login}';"));

        // the same session asks again: the grant covers it, the code comes at once
        client.Authorize(site, scope: "openid email");
        Assert.NotNull(client.Callback(site)["code"]);

        // prompt=consent asks anyway; Deny tells the client access_denied
        client.Authorize(site, prompt: "consent");
        Assert.EndsWith("/Oidc/OidcConsent.aspx", site.Url);
        site.PostBack(("btnDeny", "Deny"));
        Assert.Equal("access_denied", client.Callback(site)["error"]);
    }

    [Fact]
    public void Token_ClientOutsideItsIpAllowListRefused_RequestsOverTheRateLimitThrottled()
    {
        // 127.0.0.1 outside the allow-list: the client does not authenticate; inside it, the (unknown) code is judged
        var outside = new RelyingParty(ipWhitelist: "10.0.0.0/8\n192.168.1.7");
        Assert.Equal("invalid_client", (string)outside.Exchange("no-such-code", basic: true).Body["error"]);
        var inside = new RelyingParty(ipWhitelist: "10.0.0.0/8\n127.0.0.0/8");
        Assert.Equal("invalid_grant", (string)inside.Exchange("no-such-code", basic: true).Body["error"]);

        // 30 token requests a minute per caller and domain (an unknown domain counts too), then 429
        var http = new HttpClient { BaseAddress = new Uri(SiteClient.Site) };
        string path = "oidc/nosuch-" + Guid.NewGuid().ToString("N")[..8] + "/token";
        for (int i = 0; i < 30; i++)
        {
            Assert.Equal(HttpStatusCode.NotFound, http.PostAsync(path, new FormUrlEncodedContent(new Dictionary<string, string>())).Result.StatusCode);
        }
        Assert.Equal((HttpStatusCode)429, http.PostAsync(path, new FormUrlEncodedContent(new Dictionary<string, string>())).Result.StatusCode);
    }

    [Fact]
    public void RequestUri_ThatCannotBeFetched_IsRefusedWithoutTheFetchErrorsDetail()
    {
        // a client that sends request objects, whose request_uri host does not answer
        var client = new RelyingParty();
        Idp.Sql($"UPDATE `OidcClient` SET `RequestObjectJwksUri`='https://rp.test/jwks' WHERE `ClientId`='{client.ClientId}';");
        string query = "response_type=code&client_id=" + client.ClientId + "&redirect_uri=" + WebUtility.UrlEncode(RelyingParty.RedirectUri)
            + "&request_uri=" + WebUtility.UrlEncode("https://rp.test/request.jwt");

        using var response = new HttpClient { Timeout = TimeSpan.FromSeconds(90) }.GetAsync(SiteClient.Site + "oidc/system/authorize?" + query).Result;

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal("The request_uri could not be retrieved.", response.Content.ReadAsStringAsync().Result);
    }

    [Fact]
    public void Jwks_PublishesTheSecondaryKeyBesideTheSigningKey()
    {
        ServiceProvider.EnsureIdpCertificate();
        using RSA rsa = RSA.Create(2048);
        using X509Certificate2 secondary = new CertificateRequest("CN=next.idp.test", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        Idp.Sql($"UPDATE `PartnerSSOSettings` SET `SSO Secondary Cert Public`='{Convert.ToBase64String(secondary.RawData)}' WHERE `Partner Id`=1;");
        try
        {
            var keys = JsonNode.Parse(new HttpClient().GetStringAsync(SiteClient.Site + "oidc/system/jwks").Result)["keys"].AsArray();
            Assert.Equal(2, keys.Count);
            Assert.Equal(RelyingParty.Base64Url(secondary.GetCertHash()), (string)keys[1]["kid"]);
        }
        finally
        {
            Idp.Sql("UPDATE `PartnerSSOSettings` SET `SSO Secondary Cert Public`=NULL WHERE `Partner Id`=1;");
        }
    }
}

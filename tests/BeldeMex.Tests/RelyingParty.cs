using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Web;

namespace BeldeMex.Tests;

/// <summary>
/// Plays an OpenID Connect relying party of tenant 1 (domain system): its client row (written straight into MfaDb,
/// the secret hashed as OidcClientSecret keeps it), its authorize requests (PKCE S256, state, nonce), its calls to
/// the token and userinfo endpoints, and the check of the tokens against the provider's JWKS. Its redirect URI is a
/// page of the site itself, so the browser session lands there with the code in the address.
/// </summary>
public class RelyingParty
{
    public const string Issuer = SiteClient.Site + "oidc/system";
    public const string RedirectUri = SiteClient.Site + "blank.aspx";
    public const string AcrMultiFactor = "urn:tests:acr:mfa";

    public string ClientId { get; } = "rp-" + Guid.NewGuid().ToString("N");
    /// <summary>The client's secret; null for a public client.</summary>
    public string Secret { get; }
    /// <summary>The PKCE verifier, state and nonce of the last authorize request.</summary>
    public string Verifier { get; private set; }
    public string State { get; private set; }
    public string Nonce { get; private set; }

    private readonly HttpClient _http = new() { BaseAddress = new Uri(SiteClient.Site), Timeout = TimeSpan.FromSeconds(90) };

    /// <summary>Writes the client: confidential (with a secret) or public, asking consent or not, with an IP allow-list or none.</summary>
    public RelyingParty(bool confidential = true, bool requireConsent = false, string ipWhitelist = null)
    {
        ServiceProvider.EnsureIdpCertificate();
        string hash = "NULL", salt = "NULL";
        if (confidential)
        {
            Secret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
            byte[] saltBytes = RandomNumberGenerator.GetBytes(16);
            salt = "'" + Convert.ToBase64String(saltBytes) + "'";
            hash = "'" + Convert.ToBase64String(HMACSHA256.HashData(saltBytes, Encoding.UTF8.GetBytes(Secret))) + "'";
        }
        Idp.Sql($@"INSERT INTO `OidcClient` (`PartnerId`,`ClientId`,`ClientName`,`ClientSecretHash`,`ClientSecretSalt`,`RedirectUris`,`AllowedGrantTypes`,`AllowedScopes`,
              `RequirePkce`,`RequireConsent`,`Enabled`,`AcrMultiFactor`,`AcrSingleFactor`,`IpWhitelist`,`CreatedAt`)
            VALUES (1,'{ClientId}','Test app {ClientId}',{hash},{salt},'{RedirectUri}','authorization_code refresh_token','openid profile email offline_access',
              1,{(requireConsent ? 1 : 0)},1,'{AcrMultiFactor}','urn:tests:acr:1f',{(ipWhitelist == null ? "NULL" : "'" + ipWhitelist + "'")},NOW(6));");
    }

    /// <summary>Opens the authorize endpoint in the browser session with a fresh PKCE pair, state and nonce (and a claims request).</summary>
    public void Authorize(SiteClient site, string scope = "openid profile email offline_access", string prompt = null, string claims = null)
    {
        Verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        State = Guid.NewGuid().ToString("N");
        Nonce = Guid.NewGuid().ToString("N");
        string challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(Verifier)));
        string query = "response_type=code&client_id=" + ClientId + "&redirect_uri=" + HttpUtility.UrlEncode(RedirectUri)
            + "&scope=" + HttpUtility.UrlEncode(scope) + "&state=" + State + "&nonce=" + Nonce
            + "&code_challenge=" + challenge + "&code_challenge_method=S256" + (prompt == null ? "" : "&prompt=" + prompt)
            + (claims == null ? "" : "&claims=" + HttpUtility.UrlEncode(claims));
        site.Get("oidc/system/authorize?" + query);
    }

    /// <summary>Signs LOGIN in on the sign-in page the authorize request led to: domain, password, then the TOTP.</summary>
    public static void SignIn(SiteClient site, string login)
    {
        Assert.Contains("/SSOLogin.aspx", site.Url);
        site.PostBack(("tbxDomain", Idp.Domain), ("tbxUser_Name", login), ("tbxPassword", Idp.Password), ("btnLogin", "Log in"));
        site.PostBack(("tbxOTPPassword", Idp.Totp()), ("btnLogin", "Log in"));
    }

    /// <summary>The query the browser was sent back to the redirect URI with (after checking state and iss).</summary>
    public System.Collections.Specialized.NameValueCollection Callback(SiteClient site)
    {
        Assert.StartsWith(RedirectUri + "?", site.Url);
        var query = HttpUtility.ParseQueryString(new Uri(site.Url).Query);
        Assert.Equal(State, query["state"]);
        Assert.Equal(Issuer, query["iss"]);
        return query;
    }

    /// <summary>A POST to the token endpoint: the form given, the client's credentials by Basic or in the form (a public client sends its id only).</summary>
    public (HttpStatusCode Status, JsonNode Body) Token(bool basic, params (string Name, string Value)[] fields)
    {
        var form = fields.ToDictionary(f => f.Name, f => f.Value);
        using var request = new HttpRequestMessage(HttpMethod.Post, "oidc/system/token");
        if (basic)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes(HttpUtility.UrlEncode(ClientId) + ":" + HttpUtility.UrlEncode(Secret))));
        }
        else
        {
            form["client_id"] = ClientId;
            if (Secret != null)
            {
                form["client_secret"] = Secret;
            }
        }
        request.Content = new FormUrlEncodedContent(form);
        using var response = _http.SendAsync(request).Result;
        return (response.StatusCode, JsonNode.Parse(response.Content.ReadAsStringAsync().Result));
    }

    /// <summary>The code of the last redirect exchanged for tokens (with the PKCE verifier).</summary>
    public (HttpStatusCode Status, JsonNode Body) Exchange(string code, bool basic)
    {
        return Token(basic, ("grant_type", "authorization_code"), ("code", code), ("redirect_uri", RedirectUri), ("code_verifier", Verifier));
    }

    /// <summary>The userinfo endpoint's answer to a Bearer token.</summary>
    public (HttpStatusCode Status, string Body) UserInfo(string accessToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "oidc/system/userinfo");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var response = _http.SendAsync(request).Result;
        return (response.StatusCode, response.Content.ReadAsStringAsync().Result);
    }

    /// <summary>The claims of a JWT whose RS256 signature verifies with the key of its kid in the JWKS at this path.</summary>
    public static JsonObject Verify(string jwt, string jwksPath)
    {
        string[] parts = jwt.Split('.');
        JsonNode header = JsonNode.Parse(System.Buffers.Text.Base64Url.DecodeFromChars(parts[0]));
        Assert.Equal("RS256", (string)header["alg"]);
        JsonArray keys = JsonNode.Parse(new HttpClient().GetStringAsync(SiteClient.Site + jwksPath).Result)["keys"].AsArray();
        JsonNode key = keys.Single(k => (string)k["kid"] == (string)header["kid"]);
        using RSA rsa = RSA.Create();
        rsa.ImportParameters(new RSAParameters
        {
            Modulus = System.Buffers.Text.Base64Url.DecodeFromChars((string)key["n"]),
            Exponent = System.Buffers.Text.Base64Url.DecodeFromChars((string)key["e"])
        });
        Assert.True(rsa.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), System.Buffers.Text.Base64Url.DecodeFromChars(parts[2]),
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1), "signature");
        return JsonNode.Parse(System.Buffers.Text.Base64Url.DecodeFromChars(parts[1])).AsObject();
    }

    public static string Base64Url(byte[] data) => System.Buffers.Text.Base64Url.EncodeToString(data);
}

using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BeldeMex.Tests;

/// <summary>
/// Plays Microsoft Entra ID for the external authentication method: a listener on 127.0.0.1:8093 (the
/// EntraOpenIdConfigurationUrl of tenant 1's EamConfig row, see Save) serving Entra's openid-configuration and the JWKS
/// of a key of the test, and the request objects Entra sends, signed with that key.
/// </summary>
public sealed class Entra : IDisposable
{
    public const string Url = "http://127.0.0.1:8093/";
    /// <summary>The client id and the allow-listed redirect URI of tenant 1's EamConfig row.</summary>
    public const string ClientId = "eam-tests-client";
    public const string RedirectUri = "https://login.microsoftonline.com/common/federation/externalauthprovider";

    private readonly RSA _key = RSA.Create(2048);
    private readonly string _kid = Guid.NewGuid().ToString("N");
    private readonly HttpListener _listener = new();

    public Entra()
    {
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(Serve);
    }

    /// <summary>Saves tenant 1's EAM settings (as the portal's EAM page does) naming this listener, EAM on or off.</summary>
    public static void Save(bool enabled)
    {
        Idp.Sql($@"REPLACE INTO `EamConfig` (`PartnerId`,`Enabled`,`ClientId`,`EntraOpenIdConfigurationUrl`,`RedirectUris`,`CreatedAt`)
              VALUES (1,{(enabled ? 1 : 0)},'{ClientId}','{Url}.well-known/openid-configuration','{RedirectUri}',NOW(6));");
    }

    /// <summary>A request object as Entra signs it: id_token by form_post, the user's login hint, nonce, state and jti.</summary>
    public string SignRequest(string loginHint, string nonce, string redirectUri = RedirectUri, string jti = null)
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var header = new Dictionary<string, object> { ["alg"] = "RS256", ["typ"] = "JWT", ["kid"] = _kid };
        var payload = new Dictionary<string, object>
        {
            ["iss"] = "https://login.microsoftonline.com/tests/v2.0", ["aud"] = SiteClient.Site + "eam/system",
            ["client_id"] = ClientId, ["response_type"] = "id_token", ["response_mode"] = "form_post", ["scope"] = "openid",
            ["redirect_uri"] = redirectUri, ["nonce"] = nonce, ["state"] = "entra-state", ["login_hint"] = loginHint,
            ["jti"] = jti ?? Guid.NewGuid().ToString("N"), ["iat"] = now, ["nbf"] = now, ["exp"] = now + 300
        };
        string signingInput = RelyingParty.Base64Url(JsonSerializer.SerializeToUtf8Bytes(header)) + "." + RelyingParty.Base64Url(JsonSerializer.SerializeToUtf8Bytes(payload));
        byte[] signature = _key.SignData(Encoding.ASCII.GetBytes(signingInput), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return signingInput + "." + RelyingParty.Base64Url(signature);
    }

    /// <summary>Answers the openid-configuration (naming the JWKS) and the JWKS of the test key.</summary>
    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception)
            {
                return;
            }
            object answer = context.Request.Url.AbsolutePath switch
            {
                "/.well-known/openid-configuration" => new Dictionary<string, object> { ["issuer"] = "https://login.microsoftonline.com/tests/v2.0", ["jwks_uri"] = Url + "keys" },
                "/keys" => new Dictionary<string, object>
                {
                    ["keys"] = new[]
                    {
                        new Dictionary<string, string>
                        {
                            ["kty"] = "RSA", ["use"] = "sig", ["kid"] = _kid,
                            ["n"] = RelyingParty.Base64Url(_key.ExportParameters(false).Modulus), ["e"] = RelyingParty.Base64Url(_key.ExportParameters(false).Exponent)
                        }
                    }
                },
                _ => null
            };
            context.Response.StatusCode = answer == null ? 404 : 200;
            context.Response.ContentType = "application/json";
            byte[] body = answer == null ? Array.Empty<byte>() : JsonSerializer.SerializeToUtf8Bytes(answer);
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    public void Dispose()
    {
        _listener.Close();
        _key.Dispose();
    }
}

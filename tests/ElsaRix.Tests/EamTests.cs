/*
 * Tests the Entra external authentication helpers end to end against a small local HTTP server.
 * EamFixture publishes an OpenID configuration and a key set built from one certificate. The tests
 * then sign request objects and ID tokens, validate them against that configuration URL, and read
 * the results into EamRequestObject. Success cases use the published certificate; the failure test
 * also uses a second certificate that is never published, along with expired, altered and
 * malformed tokens, and each of those must raise EamValidationException.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using ElsaRix.DirectoryServices.EntraId.Eam;
using ElsaRix.Encoder;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ElsaRix.Tests
{
    /// <summary>
    /// Serves an openid-configuration and its jwks_uri on 127.0.0.1, as Entra would.
    /// </summary>
    public sealed class EamFixture : IDisposable
    {
        /// <summary>
        /// Its key is the only entry in the served key set, so tokens signed with it validate.
        /// </summary>
        public readonly X509Certificate2 Certificate = CreateCertificate("CN=eam-test");
        /// <summary>
        /// Left out of the key set, so its tokens carry a key id the validator cannot find.
        /// </summary>
        public readonly X509Certificate2 OtherCertificate = CreateCertificate("CN=other");
        public readonly string ConfigurationUrl;
        private readonly HttpListener _listener = new HttpListener();

        public EamFixture()
        {
            // Binding to port 0 lets the OS choose a free loopback port; the port is read and the
            // probe is released so HttpListener can take it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string baseUrl = "http://127.0.0.1:" + port + "/";
            ConfigurationUrl = baseUrl + ".well-known/openid-configuration";
            string jwks = EamJsonWebKey.CreateJwksJson(Certificate);
            // The issuer is the base URL and jwks_uri points at /keys on the same server, so a
            // validator that follows jwks_uri gets the key set below.
            string configuration = new JObject { ["issuer"] = baseUrl, ["jwks_uri"] = baseUrl + "keys" }.ToString();
            _listener.Prefixes.Add(baseUrl);
            _listener.Start();
            // The background loop answers one request at a time until the listener stops;
            // GetContextAsync throws once Dispose closes the listener, and that exception ends the
            // task.
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await _listener.GetContextAsync(); } catch { return; }
                    // The /keys path gets the key set, and any other path, including the
                    // well-known configuration path, gets the configuration document.
                    byte[] body = Encoding.UTF8.GetBytes(context.Request.Url.AbsolutePath == "/keys" ? jwks : configuration);
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
        }

        /// <summary>
        /// Makes a self-signed RSA 2048 certificate valid from a day before now to a day after, so
        /// it is valid throughout the test run.
        /// </summary>
        private static X509Certificate2 CreateCertificate(string subject)
        {
            using (RSA rsa = RSA.Create(2048))
            {
                CertificateRequest request = new CertificateRequest(subject, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }

    /// <summary>
    /// xUnit creates the fixture once and shares it with every test in this class, so the server
    /// and certificates are built only once.
    /// </summary>
    public class EamTests : IClassFixture<EamFixture>
    {
        private readonly EamFixture _f;

        public EamTests(EamFixture fixture)
        {
            _f = fixture;
        }

        [Fact]
        public void JwksPublishesTheCertificateKey()
        {
            JObject key = (JObject)JObject.Parse(EamJsonWebKey.CreateJwksJson(_f.Certificate))["keys"][0];
            RSAParameters rsa = _f.Certificate.GetRSAPublicKey().ExportParameters(false);

            // The kid is the base64url form of the certificate hash, n and e are the raw public
            // modulus and exponent in base64url, and x5c holds the DER certificate in ordinary
            // base64.
            Assert.Equal(Base64Url.Encode(_f.Certificate.GetCertHash()), (string)key["kid"]);
            Assert.Equal(rsa.Modulus, Base64Url.Decode((string)key["n"]));
            Assert.Equal(rsa.Exponent, Base64Url.Decode((string)key["e"]));
            Assert.Equal(_f.Certificate.RawData, Convert.FromBase64String((string)key["x5c"][0]));
        }

        [Fact]
        public async Task SignedRequestObjectValidates()
        {
            string jwt = EamRequestObjectSigner.CreateSignedRequestObject(_f.Certificate, "client-1",
                "https://idp.test/eam/callback", "n-1", "alice@contoso.test", state: "s-1", requestId: "r-1");

            // Validation fetches the configuration and keys from the fixture, checks the signature
            // and the expected client id, and returns the claims as properties; the signer sets
            // response type id_token and response mode form_post itself.
            EamRequestObject request = await EamRequestObjectValidator.ValidateAsync(jwt, "client-1", _f.ConfigurationUrl);

            Assert.Equal("client-1", request.ClientId);
            Assert.Equal("id_token", request.ResponseType);
            Assert.Equal("form_post", request.ResponseMode);
            Assert.Equal("https://idp.test/eam/callback", request.RedirectUri);
            Assert.Equal("n-1", request.Nonce);
            Assert.Equal("s-1", request.State);
            Assert.Equal("alice@contoso.test", request.LoginHint);
            Assert.Equal("r-1", request.RequestId);
        }

        [Fact]
        public async Task IdTokenValidatesAsHintAndFeedsTheRequest()
        {
            string idToken = EamTokenSigner.CreateIdToken(_f.Certificate, "https://idp.test", "client-1", "sub-1", "n-2",
                "possessionorinherence", new[] { "fido" },
                additionalClaims: new Dictionary<string, object> { { "upn", "bob@contoso.test" }, { "jti", "j-1" } });

            // An ID token used as a hint is checked against the same key set and returned as raw
            // claims, with amr kept as an array.
            JObject claims = await EamRequestObjectValidator.ValidateIdTokenHintAsync(idToken, _f.ConfigurationUrl);
            Assert.Equal("client-1", (string)claims["aud"]);
            Assert.Equal("possessionorinherence", (string)claims["acr"]);
            Assert.Equal("fido", (string)claims["amr"][0]);

            // FromParameters takes nonce and state from its arguments, not from the claims, so the
            // result has nonce n-3 instead of the token's n-2, while login hint, subject and
            // request id come from upn, sub and jti.
            EamRequestObject request = EamRequestObject.FromParameters("client-1", "id_token", "form_post", "openid",
                "https://idp.test/cb", "n-3", "s-3", claims);
            Assert.Equal("bob@contoso.test", request.LoginHint);
            Assert.Equal("sub-1", request.Subject);
            Assert.Equal("j-1", request.RequestId);
            Assert.Equal("n-3", request.Nonce);
        }

        [Fact]
        public void FromParametersPrefersPreferredUsernameThenUpnThenEmailThenSub()
        {
            JObject claims = new JObject { ["sub"] = "s", ["email"] = "e@x", ["upn"] = "u@x", ["preferred_username"] = "p@x" };
            // Each removal drops the current winner so the next claim in the order is used; with
            // no claims object at all the login hint is null.
            Func<string> hint = () => EamRequestObject.FromParameters("c", null, null, null, null, null, null, claims).LoginHint;

            Assert.Equal("p@x", hint());
            claims.Remove("preferred_username");
            Assert.Equal("u@x", hint());
            claims.Remove("upn");
            Assert.Equal("e@x", hint());
            claims.Remove("email");
            Assert.Equal("s", hint());
            Assert.Null(EamRequestObject.FromParameters("c", null, null, null, null, null, null, null).LoginHint);
        }

        [Fact]
        public async Task WrongClientIdExpiredTokenBadSignatureAndUnknownKeyAreRefused()
        {
            string jwt = EamRequestObjectSigner.CreateSignedRequestObject(_f.Certificate, "client-1", "https://idp.test/cb", "n", "a@b");
            // A correctly signed token for client-1 fails when client-2 is expected.
            await Assert.ThrowsAsync<EamValidationException>(() => EamRequestObjectValidator.ValidateAsync(jwt, "client-2", _f.ConfigurationUrl));

            // A negative lifetime creates a token that is already expired, and the error message
            // names expiry.
            string expired = EamRequestObjectSigner.CreateSignedRequestObject(_f.Certificate, "client-1", "https://idp.test/cb", "n", "a@b",
                lifetime: TimeSpan.FromMinutes(-1));
            EamValidationException e = await Assert.ThrowsAsync<EamValidationException>(() => EamRequestObjectValidator.ValidateAsync(expired, "client-1", _f.ConfigurationUrl));
            Assert.Contains("expired", e.Message);

            string expiredHint = EamTokenSigner.CreateIdToken(_f.Certificate, "i", "client-1", "s", "n", "acr", lifetime: TimeSpan.FromMinutes(-1));
            await Assert.ThrowsAsync<EamValidationException>(() => EamRequestObjectValidator.ValidateIdTokenHintAsync(expiredHint, _f.ConfigurationUrl));

            string[] parts = jwt.Split('.');
            // Keeps the original header and signature but swaps in a different payload, so the
            // signature no longer matches the signed bytes.
            string tampered = parts[0] + "." + Base64Url.Encode(Encoding.UTF8.GetBytes("{\"client_id\":\"client-1\"}")) + "." + parts[2];
            await Assert.ThrowsAsync<EamValidationException>(() => EamRequestObjectValidator.ValidateAsync(tampered, "client-1", _f.ConfigurationUrl));

            string unknownKey = EamRequestObjectSigner.CreateSignedRequestObject(_f.OtherCertificate, "client-1", "https://idp.test/cb", "n", "a@b");
            // The key id of the unpublished certificate is missing from the key set, and the error
            // mentions kid.
            e = await Assert.ThrowsAsync<EamValidationException>(() => EamRequestObjectValidator.ValidateAsync(unknownKey, "client-1", _f.ConfigurationUrl));
            Assert.Contains("kid", e.Message);

            // A token with only two segments is rejected by the same exception type rather than an
            // indexing error.
            await Assert.ThrowsAsync<EamValidationException>(() => EamRequestObjectValidator.ValidateAsync("a.b", "client-1", _f.ConfigurationUrl));
        }

        [Fact]
        public void Base64UrlUsesUrlAlphabetWithoutPadding()
        {
            byte[] data = { 0xfb, 0xff };
            // Bytes fb ff are "+/8=" in standard base64; the URL alphabet turns + into - and /
            // into _, and the padding is dropped, giving "-_8".
            Assert.Equal("-_8", Base64Url.Encode(data));
            Assert.Equal(data, Base64Url.Decode("-_8"));
            Assert.Equal("{}", Base64Url.DecodeToString(Base64Url.Encode(Encoding.UTF8.GetBytes("{}"))));
        }
    }
}

/*
 * Tests the site's FIDO endpoints. For U2F, a signed-in session with a P-256 key and key handle
 * made in the test enrols through pre_enroll and enroll, then signs through pre_sign and sign, and
 * must then reach default.aspx. For FIDO2, the site's relay must answer exactly as a direct call
 * to the API on port 5080.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

namespace BeldeMex.Tests;

/// <summary>
/// The FIDO doors of the 009 site: the U2F JSON door of the signed-in session (Fido/server.aspx) with a software
/// key made in the test, and the FIDO2 relay (api/fido/v2/...) to the 003 API that tools/test.sh runs on 5080.
/// </summary>
public class FidoTests
{
    /// <summary>
    /// Used both as the origin in the client data and as the app id whose SHA-256 hash goes into
    /// both signed messages.
    /// </summary>
    private const string AppId = "http://127.0.0.1:8081";
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly byte[] _handle = RandomNumberGenerator.GetBytes(32);

    /// <summary>
    /// Base64url with the padding removed, the form every U2F field is sent in.
    /// </summary>
    private static string B64(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] Client(string typ, string challenge) =>
        Encoding.UTF8.GetBytes($"{{\"typ\":\"{typ}\",\"challenge\":\"{challenge}\",\"origin\":\"{AppId}\"}}");

    private static JsonObject Door(SiteClient site, object request)
    {
        // The response status is ignored, and each step is judged only by the JSON body it
        // returns.
        var (_, body) = site.Post("Fido/server.aspx", System.Text.Json.JsonSerializer.Serialize(request), "application/fido+json");
        return JsonNode.Parse(body).AsObject();
    }

    [Fact]
    public void SecurityKey_EnrolsAndSignsTheSecondFactor()
    {
        Idp.AddUser("sso-u2f");
        var site = Idp.ToSecondFactor("sso-u2f");

        // pre_enroll, then enroll with the key's attested registration
        var request = Door(site, new { type = "pre_enroll" })["RegisterRequest"][0];
        var client = Client("navigator.id.finishEnrollment", (string)request["challenge"]);
        var p = _key.ExportParameters(false);
        // An uncompressed P-256 point: the byte 4, then X and Y (32 bytes each), 65 bytes in all.
        var publicKey = new byte[] { 4 }.Concat(p.Q.X).Concat(p.Q.Y).ToArray();
        using var attestationKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var cert = new CertificateRequest("CN=Soft U2F", attestationKey, HashAlgorithmName.SHA256).CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1)).RawData;
        // The attestation key signs a zero byte, the app-id hash, the client-data hash, the handle
        // and the public key, in that order.
        var signed = new byte[] { 0 }.Concat(SHA256.HashData(Encoding.UTF8.GetBytes(AppId))).Concat(SHA256.HashData(client)).Concat(_handle).Concat(publicKey).ToArray();
        // The registration data is laid out as a leading 5, the public key, the handle's length
        // (32), the handle, the certificate's DER and the attestation signature.
        var registration = new byte[] { 5 }.Concat(publicKey).Append((byte)_handle.Length).Concat(_handle).Concat(cert)
            .Concat(attestationKey.SignData(signed, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)).ToArray();
        var enrolled = Door(site, new { type = "enroll", clientData = B64(client), registrationData = B64(registration) });
        Assert.Equal(0, (int)enrolled["errorCode"]);

        // pre_sign, then sign with the key (the door finds the session by the key handle)
        var sign = Door(site, new { type = "pre_sign" })["SignRequest"].AsArray().First(r => (string)r["keyHandle"] == B64(_handle));
        var assertion = Client("navigator.id.getAssertion", (string)sign["challenge"]);
        // These five bytes go in front of the signature in signatureData, and are also signed
        // between the app-id hash and the client-data hash.
        var head = new byte[] { 1, 0, 0, 0, 1 };
        var signature = _key.SignData(SHA256.HashData(Encoding.UTF8.GetBytes(AppId)).Concat(head).Concat(SHA256.HashData(assertion)).ToArray(),
            HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        var signedIn = Door(site, new { type = "sign", keyHandle = B64(_handle), clientData = B64(assertion), signatureData = B64(head.Concat(signature).ToArray()) });
        Assert.Equal(0, (int)signedIn["errorCode"]);

        site.Get("default.aspx");
        Assert.EndsWith("/default.aspx", site.Url);
    }

    [Fact]
    public void Fido2Relay_AnswersAsThe003Api()
    {
        // The username belongs to no user. Only the status and the body are compared, so either
        // answer is fine as long as both are the same.
        const string body = "{\"username\":\"sso-nobody\"}";
        var site = new SiteClient();

        var relayed = site.Post("api/fido/v2/assertion/options", body, "application/fido+json");
        // The direct call is made with application/json, while the relayed one above used
        // application/fido+json.
        using var direct = new HttpClient().PostAsync("http://127.0.0.1:5080/api/fido/v2/assertion/options",
            new StringContent(body, Encoding.UTF8, "application/json")).Result;

        Assert.Equal(HttpStatusCode.OK, relayed.Status);
        Assert.Equal(direct.Content.ReadAsStringAsync().Result, relayed.Body);
    }
}

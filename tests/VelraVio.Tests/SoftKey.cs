/*
 * A software U2F key: it makes a P-256 key pair and random 32-byte handle per instance, registers
 * them through the U2F JSON door, then answers sign challenges through either the JSON or the HTML
 * doors of Site. SignIn only works after Register on the same instance, since it picks the
 * challenge that names this instance's handle and signs with this instance's key.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

namespace VelraVio.Tests;

/// <summary>A software U2F security key: registers with the U2F door and answers its sign challenges.</summary>
public sealed class SoftKey
{
    public const string AppId = "http://127.0.0.1:8080";
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly byte[] _handle = RandomNumberGenerator.GetBytes(32);
    public string Handle => B64(_handle);

    /// <summary>
    /// URL-safe base64 without padding; for example bytes FB FF encode to "+/8=" and come out as
    /// "-_8".
    /// </summary>
    public static string B64(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// The server hashes the client data it receives, so the very bytes hashed here are the ones
    /// sent base64-encoded.
    /// </summary>
    private static byte[] Client(string typ, string challenge) =>
        Encoding.UTF8.GetBytes($"{{\"typ\":\"{typ}\",\"challenge\":\"{challenge}\",\"origin\":\"{AppId}\"}}");

    /// <summary>pre_enroll then enroll for the user; the enroll answer.</summary>
    public JsonObject Register(string username)
    {
        var request = (JsonObject)Site.Json(Site.U2F, "pre_enroll", new { username, appId = AppId })["RegisterRequest"][0];
        var client = Client("navigator.id.finishEnrollment", (string)request["challenge"]);
        var p = _key.ExportParameters(false);
        // Uncompressed point form: 0x04, then the 32-byte X and Y, 65 bytes in all.
        var publicKey = new byte[] { 4 }.Concat(p.Q.X).Concat(p.Q.Y).ToArray();
        using var attestationKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // A throwaway self-signed attestation certificate valid from a day before now to a day
        // after; only its DER bytes are sent.
        var cert = new CertificateRequest("CN=Soft U2F", attestationKey, HashAlgorithmName.SHA256).CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1)).RawData;
        // The attestation signs the reserved 0 byte, the app id hash, the client data hash, the
        // handle and the public key, in that order.
        var signed = new byte[] { 0 }.Concat(SHA256.HashData(Encoding.UTF8.GetBytes(AppId))).Concat(SHA256.HashData(client)).Concat(_handle).Concat(publicKey).ToArray();
        var signature = attestationKey.SignData(signed, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        // The registration response layout: 0x05, public key, handle length byte, handle,
        // certificate, attestation signature.
        var registration = new byte[] { 5 }.Concat(publicKey).Append((byte)_handle.Length).Concat(_handle).Concat(cert).Concat(signature).ToArray();
        return Site.Json(Site.U2F, "enroll", new { username, sessionId = (string)request["sessionId"], clientData = B64(client), registrationData = B64(registration) });
    }

    /// <summary>pre_sign then sign with the counter given (through the HTML doors when html); signer signs instead of this key when given.</summary>
    public JsonObject SignIn(string username, uint counter, ECDsa signer = null, bool html = false)
    {
        string challenge, sessionId;
        if (html)
        {
            var lines = Site.Html("PreSign", $"PUL={username}&AID={Uri.EscapeDataString(AppId)}");
            // In the PreSign textarea the challenge line sits just before this key's handle and
            // the session id just after it.
            var at = Array.IndexOf(lines, Handle);
            (challenge, sessionId) = (lines[at - 1], lines[at + 1]);
        }
        else
        {
            var request = Site.Json(Site.U2F, "pre_sign", new { username, appId = AppId })["SignRequest"].AsArray().First(r => (string)r["keyHandle"] == Handle);
            (challenge, sessionId) = ((string)request["challenge"], (string)request["sessionId"]);
        }
        var client = Client("navigator.id.getAssertion", challenge);
        // Presence flag 1, then the counter big-endian; counter 258 gives 01 00 00 01 02.
        var head = new byte[] { 1, (byte)(counter >> 24), (byte)(counter >> 16), (byte)(counter >> 8), (byte)counter };
        var signed = SHA256.HashData(Encoding.UTF8.GetBytes(AppId)).Concat(head).Concat(SHA256.HashData(client)).ToArray();
        // Passing another signer lets a test send a signature the registered public key does not
        // verify.
        var signature = (signer ?? _key).SignData(signed, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        var signData = B64(head.Concat(signature).ToArray());
        if (html)
            return new JsonObject { ["errorCode"] = int.Parse(Site.Html("Sign", $"PUL={username}&BD={B64(client)}&SD={signData}&SID={sessionId}")[0]) };
        return Site.Json(Site.U2F, "sign", new { username, sessionId, keyHandle = Handle, clientData = B64(client), signatureData = signData });
    }
}

/*
 * Provisions a simulated phone's push token through the mobile token endpoints, then answers push
 * authentications with that phone's ECDSA signatures. NewToken inserts an unprovisioned Device row
 * directly. ProvisionedPhone runs pre-provision and provision, signing the server's challenge with
 * the phone key. SendPush marks the user's push token and returns the request id parsed from the
 * reply. Tests write PushChallenge and other PartnerUser columns directly so the challenge a phone
 * signs is known. Local endpoints on ports 8091 and 8090 return JSON lists of what they were sent,
 * and the assertions search those lists.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CymeDor.Fido.Tests;

/// <summary>Mobile-app provisioning of a push token, then push authentications answered by that phone.</summary>
[Collection("fido")]
public class MobilePushTests
{
    private readonly FidoFixture _fx;

    public MobilePushTests(FidoFixture fx)
    {
        _fx = fx;
    }

    /// <summary>
    /// One simulated phone: a P-256 key plus the token id, FcmToken and provision token the server
    /// knows it by.
    /// </summary>
    private class Phone
    {
        public readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        public string TokenId, FcmToken, ProvisionToken;

        /// <summary>
        /// Joins the parts with no separator: byte arrays as they are, strings as ASCII. For
        /// example ("ab", new byte[] { 1 }) signs the bytes 61 62 01. The result is a DER-encoded
        /// SHA-256 ECDSA signature, base64url-encoded by B64. The server must join the same parts
        /// in the same order, or the signature fails.
        /// </summary>
        public string Sign(params object[] parts) => SoftAuthenticator.B64(Key.SignData(parts.SelectMany(p => p as byte[] ?? Encoding.ASCII.GetBytes((string)p)).ToArray(),
            HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
    }

    private static byte[] Bytes(string base64Url)
    {
        // Maps base64url back to standard base64. The padding adds (4 - length % 4) % 4 "=": a
        // 22-character input gets 2, a 24-character one gets 0.
        string s = base64Url.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }

    /// <summary>A push-capable mobile token of the test user (as an admin's token create leaves it), not yet provisioned.</summary>
    private async Task<Phone> NewToken(int usageFlags = 2)
    {
        // Each id is a fixed prefix plus 32 hex digits from a new Guid, so repeated runs do not
        // collide.
        var phone = new Phone { TokenId = "tuid" + Guid.NewGuid().ToString("N"), FcmToken = "fcm" + Guid.NewGuid().ToString("N"), ProvisionToken = "prov" + Guid.NewGuid().ToString("N") };
        // The printed serial is "FT" plus the first 8 hex digits after "tuid", the same value the
        // OTP push test sends back. The secret expires a year from now, and usageFlags chooses
        // what the token may do.
        await FidoFixture.Scalar(@"INSERT INTO `Device` (`Partner Id`, `Printed Serial Number`, `Assigned Partner User Id`, `Unique Identifier`,
                `Secret Key Expiration`, `Device Type`, `OTP Type`, `OTP Length`, `Status`, `MobileUsageFlags`, `Push Provision Token`)
            VALUES (@p, @s, @u, @t, DATE_ADD(NOW(6), INTERVAL 1 YEAR), 9, 1, 6, 0, @f, @k)",
            ("@p", _fx.TenantId), ("@s", "FT" + phone.TokenId.Substring(4, 8)), ("@u", _fx.UserId), ("@t", phone.TokenId), ("@k", phone.ProvisionToken), ("@f", usageFlags));
        return phone;
    }

    private async Task<Phone> ProvisionedPhone(HttpClient client, SoftAuthenticator fidoKey = null)
    {
        // push (2), or push with a FIDO key (256) answering pushes with assertions (512)
        Phone phone = await NewToken(fidoKey == null ? 2 : 2 | 256 | 512);
        // fidoAvailable asks the server to include FIDO creation options in the pre-provision
        // data.
        JObject pre = await FidoFixture.Post(client, "api/mobile/token/pre-provision", new { tuid = phone.TokenId, fidoAvailable = fidoKey != null });
        Assert.True(200 == (int)pre["httpStatus"], pre.ToString());
        // The phone's public key in SubjectPublicKeyInfo form, which is both sent and signed.
        byte[] publicKey = phone.Key.ExportSubjectPublicKeyInfo();
        // With a FIDO key, only the response part of its attestation is sent, made over the
        // challenge in the pre-provision creation options.
        JObject provisioned = await FidoFixture.Post(client, "api/mobile/token/provision", new
        {
            tuid = phone.TokenId,
            pushDevice = new
            {
                name = "Test phone", fcm = new { token = phone.FcmToken },
                fidoAttestationResponse = fidoKey == null ? null
                    : JObject.FromObject(fidoKey.Attest((string)pre["data"]["push"]["publicKeyCredentialCreationOptions"]["challenge"], FidoFixture.Origin, "none"))["response"]
            },
            pushAttestation = new
            {
                publicKey = SoftAuthenticator.B64(publicKey),
                signature = phone.Sign(phone.TokenId, phone.FcmToken, "Test phone", publicKey, Bytes((string)pre["data"]["push"]["challenge"]))
            }
        });
        Assert.True(200 == (int)provisioned["httpStatus"], provisioned.ToString());
        // The server echoes the provision token that NewToken stored.
        Assert.Equal(phone.ProvisionToken, (string)provisioned["data"]["push"]["provisionToken"]);
        return phone;
    }

    [Fact]
    public async Task ProvisionsUpdatesAndRemovesAPushToken()
    {
        HttpClient client = _fx.CreateClient();
        Phone phone = await ProvisionedPhone(client);

        // Without a signature, the update answers 428 with a challenge to sign.
        JObject ask = await FidoFixture.Post(client, "api/mobile/token/update", new { tuid = phone.TokenId, provisionToken = phone.ProvisionToken, newToken = "fcm-new" });
        Assert.Equal(428, (int)ask["httpStatus"]);
        byte[] challenge = Bytes((string)ask["data"]["challenge"]);
        JObject updated = await FidoFixture.Post(client, "api/mobile/token/update", new
        {
            tuid = phone.TokenId, provisionToken = phone.ProvisionToken, newToken = "fcm-new",
            signature = phone.Sign(phone.TokenId, phone.ProvisionToken, "fcm-new", challenge)
        });
        Assert.True(200 == (int)updated["httpStatus"], updated.ToString());
        // Reads the newest notification row of the user, which must carry the new token.
        Assert.Equal("fcm-new", await FidoFixture.Scalar("SELECT `Token` FROM `MobilePushNotification` WHERE `Partner User Id` = @u ORDER BY `Id` DESC LIMIT 1", ("@u", _fx.UserId)));

        ask = await FidoFixture.Post(client, "api/mobile/token/remove", new { tuid = phone.TokenId, provisionToken = phone.ProvisionToken });
        Assert.True(ask["data"] != null, ask.ToString());
        challenge = Bytes((string)ask["data"]["challenge"]);
        // The signature covers "other" instead of the provision token, so the server refuses it
        // with 412.
        JObject forged = await FidoFixture.Post(client, "api/mobile/token/remove", new
        {
            tuid = phone.TokenId, provisionToken = phone.ProvisionToken, signature = phone.Sign(phone.TokenId, "other", challenge)
        });
        Assert.Equal(412, (int)forged["httpStatus"]);
        // A fresh challenge is requested before the valid removal instead of reusing the one
        // above.
        ask = await FidoFixture.Post(client, "api/mobile/token/remove", new { tuid = phone.TokenId, provisionToken = phone.ProvisionToken });
        challenge = Bytes((string)ask["data"]["challenge"]);
        JObject removed = await FidoFixture.Post(client, "api/mobile/token/remove", new
        {
            tuid = phone.TokenId, provisionToken = phone.ProvisionToken, signature = phone.Sign(phone.TokenId, phone.ProvisionToken, challenge)
        });
        Assert.True(200 == (int)removed["httpStatus"], removed.ToString());
    }

    [Fact]
    public async Task CancelsAPreProvisionedToken()
    {
        HttpClient client = _fx.CreateClient();
        Phone phone = await NewToken();
        JObject pre = await FidoFixture.Post(client, "api/mobile/token/pre-provision", new { tuid = phone.TokenId });
        // A zeroed challenge that the server did not issue is refused with 400.
        Assert.Equal(400, (int)(await FidoFixture.Post(client, "api/mobile/token/pre-provision-cancel", new { tuid = phone.TokenId, challenge = SoftAuthenticator.B64(new byte[32]) }))["httpStatus"]);
        JObject cancelled = await FidoFixture.Post(client, "api/mobile/token/pre-provision-cancel", new { tuid = phone.TokenId, challenge = (string)pre["data"]["push"]["challenge"] });
        Assert.True(200 == (int)cancelled["httpStatus"], cancelled.ToString());
    }

    /// <summary>
    /// Marks the user's push token as registered before sending and expects 201.
    /// </summary>
    private async Task<string> SendPush(HttpClient client)
    {
        await FidoFixture.Scalar("UPDATE `PartnerUser` SET `Push Token` = 'registered' WHERE `Id` = @u", ("@u", _fx.UserId));
        JObject sent = await FidoFixture.Post(client, "api/push/send", new { username = _fx.UserName, deliveryMethod = "pushapp", appName = "Portal", authnReason = "sign-in" });
        Assert.True(201 == (int)sent["httpStatus"], sent.ToString());
        // Takes the text in the second bracket pair after "[SENDPUSH]": "...[SENDPUSH][r42]..."
        // gives "r42". An empty string results when the tag is absent.
        return System.Text.RegularExpressions.Regex.Match((string)sent["status"]["message"], @"\[SENDPUSH\]\[([^\]]+)\]").Groups[1].Value;
    }

    /// <summary>
    /// The signed text is "accepted" only for response 1; any other response signs "rejected".
    /// </summary>
    private static object Answer(Phone phone, string appReqId, int authnResponse, byte[] challenge) => new
    {
        appReqId, tuid = phone.TokenId, token = phone.FcmToken, authnResponse,
        signature = phone.Sign(appReqId, phone.TokenId, phone.FcmToken, authnResponse == 1 ? "accepted" : "rejected", challenge)
    };

    [Fact]
    public async Task PhoneAcceptsAndDeclinesSignedPushes()
    {
        HttpClient client = await _fx.SignedInClient();
        Phone phone = await ProvisionedPhone(client);
        // One random challenge serves both pushes, written into PushChallenge before each answer.
        byte[] challenge = RandomNumberGenerator.GetBytes(32);

        string appReqId = await SendPush(client);
        // Before the phone answers, the status still reports that it is waiting.
        JObject waiting = await FidoFixture.Post(client, "api/push/is-user-authenticated", new { username = _fx.UserName });
        Assert.Contains("Waiting for user", (string)waiting["status"]["message"]);
        // Stored base64url-encoded, the same form B64 produces.
        await FidoFixture.Scalar("UPDATE `PartnerUser` SET `PushChallenge` = @c WHERE `Id` = @u", ("@c", SoftAuthenticator.B64(challenge)), ("@u", _fx.UserId));
        // Signed over a zeroed challenge instead of the stored one, so the server answers 412.
        Assert.Equal(412, (int)(await FidoFixture.Post(client, "api/push/response", Answer(phone, appReqId, 1, new byte[32])))["httpStatus"]);
        JObject accepted = await FidoFixture.Post(client, "api/push/response", Answer(phone, appReqId, 1, challenge));
        Assert.True(200 == (int)accepted["httpStatus"], accepted.ToString());

        appReqId = await SendPush(client);
        await FidoFixture.Scalar("UPDATE `PartnerUser` SET `PushChallenge` = @c WHERE `Id` = @u", ("@c", SoftAuthenticator.B64(challenge)), ("@u", _fx.UserId));
        JObject declined = await FidoFixture.Post(client, "api/push/response", Answer(phone, appReqId, 2, challenge));
        // Response 2 signs "rejected", and the server reports the push as rejected.
        Assert.Equal("Push rejected by user.", (string)declined["status"]["message"]);
    }

    [Fact]
    public async Task ExpiredPushIsRefusedAndCancelTellsTheOtherDevices()
    {
        HttpClient client = await _fx.SignedInClient();
        Phone phone = await ProvisionedPhone(client);

        string appReqId = await SendPush(client);
        // SMSEmail gets a DateTime one second in the past in ToBinary form; the server is expected
        // to read it as the push expiry.
        await FidoFixture.Scalar("UPDATE `PartnerUser` SET `SMSEmail` = @t WHERE `Id` = @u", ("@t", DateTime.Now.AddSeconds(-1).ToBinary().ToString()), ("@u", _fx.UserId));
        // The answer carries no signature fields; the expiry alone is expected to produce 400 and
        // "Expired".
        JObject expired = await FidoFixture.Post(client, "api/push/response", new { appReqId, authnResponse = 1 });
        Assert.Equal(400, (int)expired["httpStatus"]);
        Assert.Contains("Expired", (string)expired["status"]["message"]);

        string cancelledReqId = await SendPush(client);
        // The user's Salt value is sent as the request id to cancel.
        string salt = (string)await FidoFixture.Scalar("SELECT `Salt` FROM `PartnerUser` WHERE `Id` = @u", ("@u", _fx.UserId));
        JObject cancelled = await FidoFixture.Post(client, "api/push/cancel", new { username = _fx.UserName, authnUserReqId = salt });
        Assert.True(200 == (int)cancelled["httpStatus"], cancelled.ToString());
        // The relay on port 8091 must have received an update for the phone's FcmToken.
        string relayed = await new HttpClient().GetStringAsync("http://127.0.0.1:8091/sent");
        Assert.Contains(phone.FcmToken, relayed);
        Assert.Contains("tap_auth_push_update", relayed);
        // the update names the request by the id the phone was sent
        Assert.Contains(await RelayedPushRequests(), pushRequest => (string)pushRequest["type"] == "tap_auth_push_update" && (string)pushRequest["appReqId"] == cancelledReqId);
    }

    /// <summary>The push requests the relay stand-in was sent (records with no JSON payload are skipped).</summary>
    private static async Task<JObject[]> RelayedPushRequests()
    {
        JArray sent = JArray.Parse(await new HttpClient().GetStringAsync("http://127.0.0.1:8091/sent"));
        // Keeps only records whose body is a JSON object holding payload.pushRequest; the
        // null-conditional chain turns any missing level into null, which is then filtered out.
        return sent.Select(record => (record["body"] as JObject)?["payload"]?["pushRequest"] as JObject).Where(pushRequest => pushRequest != null).ToArray();
    }

    [Fact]
    public async Task AnAppPushReachesThePhoneThroughTheRelay()
    {
        HttpClient client = await _fx.SignedInClient();
        await ProvisionedPhone(client);
        string appReqId = await SendPush(client);
        Assert.Contains(await RelayedPushRequests(), pushRequest => (string)pushRequest["type"] == "tap_auth_push_request" && (string)pushRequest["appReqId"] == appReqId);
    }

    [Fact]
    public async Task AnOtpPushCarriesTheCodeTheTokenExpects()
    {
        HttpClient client = await _fx.SignedInClient();
        Phone phone = await ProvisionedPhone(client);
        await FidoFixture.Scalar("UPDATE `PartnerUser` SET `Push Token` = 'registered' WHERE `Id` = @u", ("@u", _fx.UserId));
        // pushotp names the token by the serial that NewToken gave it.
        JObject sent = await FidoFixture.Post(client, "api/push/send", new { username = _fx.UserName, deliveryMethod = "pushotp", appName = "Portal",
            printedSerialNumber = "FT" + phone.TokenId.Substring(4, 8) });
        Assert.True(201 == (int)sent["httpStatus"], sent.ToString());
        // The OTP in the pushed request must equal the TempOTP stored on that Device row.
        string tempOtp = (string)await FidoFixture.Scalar("SELECT `TempOTP` FROM `Device` WHERE `Unique Identifier` = @t", ("@t", phone.TokenId));
        Assert.Contains(await RelayedPushRequests(), pushRequest => (string)pushRequest["type"] == "otp_push_request" && (string)pushRequest["otp"] == tempOtp);
    }

    [Fact]
    public async Task CancelOfAUserWithNoRegisteredPhoneSucceeds()
    {
        HttpClient client = await _fx.SignedInClient();
        // With no notification rows left, Push Token pending and Salt set, the cancel still has a
        // request id to match.
        await FidoFixture.Scalar("DELETE FROM `MobilePushNotification` WHERE `Partner User Id` = @u; UPDATE `PartnerUser` SET `Push Token` = 'pending', `Salt` = 'rejectkey' WHERE `Id` = @u",
            ("@u", _fx.UserId));
        JObject cancelled = await FidoFixture.Post(client, "api/push/cancel", new { username = _fx.UserName, authnUserReqId = "rejectkey" });
        Assert.True(200 == (int)cancelled["httpStatus"], cancelled.ToString());
    }

    [Fact]
    public async Task SmsAndVoicePushesGoThroughTwilio()
    {
        // Sets the tenant's gateway provider, account name, password and sending number, which the
        // sends below use.
        await FidoFixture.Scalar(@"UPDATE `Partner` SET `SMS Gateway Provider` = 2, `SMS Gateway User Name` = 'ACfido', `SMS Gateway Password` = 'secret',
            `SMS Gateway Provider Specific2` = '+15550199' WHERE `Id` = @p", ("@p", _fx.TenantId));
        HttpClient client = await _fx.SignedInClient();
        // pq and pv are the delivery methods this test sends as SMS and voice; both expect 200,
        // not 201.
        JObject sms = await FidoFixture.Post(client, "api/push/send", new { username = _fx.UserName, deliveryMethod = "pq", appName = "Portal" });
        Assert.True(200 == (int)sms["httpStatus"], sms.ToString());
        JObject voice = await FidoFixture.Post(client, "api/push/send", new { username = _fx.UserName, deliveryMethod = "pv", appName = "Portal", voiceCallSendMessage = "Press # to approve" });
        Assert.True(200 == (int)voice["httpStatus"], voice.ToString());
        // The endpoint on port 8090 records each message with To, Body and Url fields. The text
        // message must mention approve or deny, and the call must carry a Listener.aspx URL.
        JArray sent = JArray.Parse(await new HttpClient().GetStringAsync("http://127.0.0.1:8090/sent"));
        Assert.Contains(sent, m => (string)m["To"] == _fx.CellPhone && ((string)m["Body"] ?? "").Contains("approve or deny"));
        Assert.Contains(sent, m => (string)m["To"] == _fx.CellPhone && ((string)m["Url"] ?? "").Contains("Listener.aspx?id="));
    }

    [Fact]
    public async Task AVoicePushToAnAlternateNumberKeepsTheStoredMobileNumber()
    {
        await FidoFixture.Scalar(@"UPDATE `Partner` SET `SMS Gateway Provider` = 2, `SMS Gateway User Name` = 'ACfido', `SMS Gateway Password` = 'secret',
            `SMS Gateway Provider Specific2` = '+15550199' WHERE `Id` = @p", ("@p", _fx.TenantId));
        HttpClient client = await _fx.SignedInClient();
        // A random number keeps this call's record apart from others already in the shared list.
        string alternateNumber = "+1555" + Random.Shared.Next(1000000, 9999999);
        JObject voice = await FidoFixture.Post(client, "api/push/send", new { username = _fx.UserName, deliveryMethod = "pv", appName = "Portal",
            voiceCallSendMessage = "Press # to approve", alternateAddress = alternateNumber });
        Assert.True(200 == (int)voice["httpStatus"], voice.ToString());
        JArray sent = JArray.Parse(await new HttpClient().GetStringAsync("http://127.0.0.1:8090/sent"));
        Assert.Contains(sent, m => (string)m["To"] == alternateNumber && ((string)m["Url"] ?? "").Contains("Listener.aspx?id="));
        // the alternate number serves this call only
        Assert.Equal(_fx.CellPhone, await FidoFixture.Scalar("SELECT `Cell Phone` FROM `PartnerUser` WHERE `Id` = @u", ("@u", _fx.UserId)));
    }

    [Fact]
    public async Task PhoneWithAFidoKeyAnswersAPushWithAnAssertion()
    {
        HttpClient client = await _fx.SignedInClient();
        var key = new SoftAuthenticator();
        // The provisioned token gets usage flags 2 | 256 | 512, so the server links the FIDO key
        // to it.
        Phone phone = await ProvisionedPhone(client, key);
        string appReqId = await SendPush(client);
        // The options for fidoType 201 must list the key registered during provisioning.
        JObject options = await FidoFixture.Post(_fx.KeyClient(), "api/fido/v2/assertion/options", new { username = _fx.UserName, fidoType = 201 });
        Assert.Contains(options["allowCredentials"], c => (string)c["id"] == key.Id);
        byte[] challenge = RandomNumberGenerator.GetBytes(32);
        await FidoFixture.Scalar("UPDATE `PartnerUser` SET `PushChallenge` = @c WHERE `Id` = @u", ("@c", SoftAuthenticator.B64(challenge)), ("@u", _fx.UserId));
        JObject answer = JObject.FromObject(Answer(phone, appReqId, 1, challenge));
        // The phone's own signature is valid but the FIDO assertion is not, so the whole answer is
        // refused with 412.
        answer["fidoCredential"] = JObject.FromObject(key.Assert((string)options["challenge"], FidoFixture.Origin, 1, badSignature: true));
        Assert.Equal(412, (int)(await FidoFixture.Post(client, "api/push/response", answer))["httpStatus"]);
        // a challenge serves one answer: the next one asks again
        options = await FidoFixture.Post(_fx.KeyClient(), "api/fido/v2/assertion/options", new { username = _fx.UserName, fidoType = 201 });
        // The same answer goes out again with a fresh challenge and a higher counter.
        answer["fidoCredential"] = JObject.FromObject(key.Assert((string)options["challenge"], FidoFixture.Origin, 2));
        JObject accepted = await FidoFixture.Post(client, "api/push/response", answer);
        Assert.True(200 == (int)accepted["httpStatus"], accepted.ToString());
    }
}

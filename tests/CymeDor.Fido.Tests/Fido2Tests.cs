/*
 * Drives the FIDO2 registration and sign-in endpoints end to end through the shared FidoFixture,
 * with a SoftAuthenticator acting as the key. Register asks for attestation options on a signed-in
 * client, checks the RP id, and posts the key's signed attestation. SignIn fetches assertion
 * options for the fixture's user on a key client and posts the assertion to the result route for
 * the chosen session type. Each test varies one input (format, algorithm, challenge, origin,
 * signature, counter, flags or user handle) and checks the status the server reports. Counters
 * passed to SignIn rise within a test because a repeated count is refused.
 */
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CymeDor.Fido.Tests;

/// <summary>
/// Tests in one xUnit collection share the FidoFixture instance and do not run in parallel with
/// each other.
/// </summary>
[Collection("fido")]
public class Fido2Tests
{
    private readonly FidoFixture _fx;

    public Fido2Tests(FidoFixture fx)
    {
        _fx = fx;
    }

    private async Task<SoftAuthenticator> Register(HttpClient client, bool rsa, string format)
    {
        var key = new SoftAuthenticator(rsa);
        JObject options = await FidoFixture.Post(client, "api/fido/v2/attestation/options", new { fidoType = 25 });
        Assert.Equal(FidoFixture.RpId, (string)options["rp"]["id"]);
        // The key signs the server's challenge for the given origin, in the attestation format
        // named by format.
        JObject result = await FidoFixture.Post(client, "api/fido/v2/attestation/result", key.Attest((string)options["challenge"], FidoFixture.Origin, format));
        // The response body becomes the failure message, so a refusal shows its reason.
        Assert.True("ok" == (string)result["status"], result.ToString());
        return key;
    }

    /// <summary>
    /// counter is the signature count put into the assertion. challenge replaces the one the server
    /// issued, and badSignature makes the key send a signature that should not verify.
    /// </summary>
    private async Task<JObject> SignIn(SoftAuthenticator key, uint counter, string sessionType = "legacy", string origin = FidoFixture.Origin,
        string challenge = null, bool badSignature = false)
    {
        HttpClient client = _fx.KeyClient();
        JObject options = await FidoFixture.Post(client, "api/fido/v2/assertion/options", new { username = _fx.UserName, fidoType = 25 });
        // The session type is appended to the route: legacy, jwt or none.
        return await FidoFixture.Post(client, "api/fido/v2/assertion/result/" + sessionType,
            key.Assert(challenge ?? (string)options["challenge"], origin, counter, badSignature));
    }

    [Fact]
    public async Task Es256PackedSelfAttestationRegistersAndSignsIn()
    {
        SoftAuthenticator key = await Register(await _fx.SignedInClient(), rsa: false, format: "packed");
        JObject result = await SignIn(key, 1);
        Assert.Equal("ok", (string)result["status"]);
        Assert.False(string.IsNullOrEmpty((string)result["responseData"]["sessionToken"]));
    }

    [Fact]
    public async Task Rs256NoneAttestationSignsInWithJwtOfflineCredentialOrNoSession()
    {
        SoftAuthenticator key = await Register(await _fx.SignedInClient(), rsa: true, format: "none");
        // The setting lives on the fixture's shared service instance. The finally block switches
        // it back off even if sign-in throws, so other tests in the collection see it off.
        var settings = (DalsaRo.Configuration.IAppSettings)_fx.Services.GetService(typeof(DalsaRo.Configuration.IAppSettings));
        settings.FIDO.V2.AllowOfflineFido2 = true;
        JObject result;
        try
        {
            result = await SignIn(key, 1, "jwt");
        }
        finally
        {
            settings.FIDO.V2.AllowOfflineFido2 = false;
        }
        Assert.Equal("ok", (string)result["status"]);
        // A JWT has three dot-separated parts.
        Assert.Equal(3, ((string)result["responseData"]["jwt"]).Split('.').Length);
        Assert.Equal("RS256", (string)result["offlineCredential"]["algorithm"]);
        // With the none session type, success returns no response data and no offline credential.
        JObject none = await SignIn(key, 2, "none");
        Assert.Equal("ok", (string)none["status"]);
        Assert.Null(none["responseData"]);
        Assert.Null(none["offlineCredential"]);
    }

    [Fact]
    public async Task AssertionChecksChallengeOriginSignatureAndCounter()
    {
        SoftAuthenticator key = await Register(await _fx.SignedInClient(), rsa: false, format: "packed");
        // An all-zero 32-byte challenge was never issued by the server.
        Assert.Equal("failed", (string)(await SignIn(key, 1, challenge: SoftAuthenticator.B64(new byte[32])))["status"]);
        // The assertion is signed for a foreign origin, not FidoFixture.Origin.
        Assert.Equal("failed", (string)(await SignIn(key, 2, origin: "https://attacker.example"))["status"]);
        Assert.Equal("failed", (string)(await SignIn(key, 3, badSignature: true))["status"]);
        // The counter jumps from 3 to 5. Only a count that does not rise is refused, as the replay
        // with 5 below shows.
        Assert.Equal("ok", (string)(await SignIn(key, 5))["status"]);
        JObject replay = await SignIn(key, 5);
        Assert.Equal("failed", (string)replay["status"]);
        Assert.Equal("Invalid signature count", (string)replay["errorMessage"]);
    }

    [Fact]
    public async Task AssertionNeedsTheUserPresentButNoUserHandle()
    {
        SoftAuthenticator key = await Register(await _fx.SignedInClient(), rsa: false, format: "packed");
        HttpClient client = _fx.KeyClient();

        // an answer signed without the user present (flags 0x00) is refused
        JObject options = await FidoFixture.Post(client, "api/fido/v2/assertion/options", new { username = _fx.UserName, fidoType = 25 });
        JObject absent = await FidoFixture.Post(client, "api/fido/v2/assertion/result/legacy",
            key.Assert((string)options["challenge"], FidoFixture.Origin, 1, flags: 0x00));
        Assert.Equal("failed", (string)absent["status"]);

        // a second-factor key may leave out the optional user handle
        options = await FidoFixture.Post(client, "api/fido/v2/assertion/options", new { username = _fx.UserName, fidoType = 25 });
        // Turned into a JObject so the field can be deleted before posting.
        JObject answer = JObject.FromObject(key.Assert((string)options["challenge"], FidoFixture.Origin, 2));
        ((JObject)answer["response"]).Remove("userHandle");
        JObject signedIn = await FidoFixture.Post(client, "api/fido/v2/assertion/result/legacy", answer);
        Assert.True("ok" == (string)signedIn["status"], signedIn.ToString());
    }

    [Fact]
    public async Task RegistrationRejectsWrongOrigin()
    {
        HttpClient client = await _fx.SignedInClient();
        JObject options = await FidoFixture.Post(client, "api/fido/v2/attestation/options", new { fidoType = 25 });
        JObject result = await FidoFixture.Post(client, "api/fido/v2/attestation/result",
            new SoftAuthenticator().Attest((string)options["challenge"], "https://attacker.example"));
        // The HTTP status is read from the response body's httpStatus field.
        Assert.Equal(400, (int)result["httpStatus"]);
        Assert.Equal("failed", (string)result["status"]);
    }

    [Fact]
    public async Task SessionListsAndDeletesItsAuthenticators()
    {
        SoftAuthenticator key = await Register(await _fx.SignedInClient(), rsa: false, format: "none");
        HttpClient client = _fx.KeyClient();
        // The session token from a legacy sign-in authorizes the list and delete calls through a
        // header.
        client.DefaultRequestHeaders.Add("sessionToken", (string)(await SignIn(key, 1))["responseData"]["sessionToken"]);
        // The list is requested by a POST with no body.
        JArray list = JArray.Parse(await (await client.PostAsync("api/fido/v2/authenticator/list", null)).Content.ReadAsStringAsync());
        Assert.Contains(list, a => (string)a["keyHandle"] == key.Id);
        // Delete is a GET that names the key by its handle in the query string.
        Assert.True((await client.GetAsync("api/fido/v2/authenticator/delete?keyHandle=" + key.Id)).IsSuccessStatusCode);
        list = JArray.Parse(await (await client.PostAsync("api/fido/v2/authenticator/list", null)).Content.ReadAsStringAsync());
        Assert.DoesNotContain(list, a => (string)a["keyHandle"] == key.Id);
    }

    [Fact]
    public async Task FidoU2fPackedFullAndTpmAttestationsRegister()
    {
        HttpClient client = await _fx.SignedInClient();
        // All three registrations run on one signed-in client, each with a fresh key.
        await Register(client, rsa: false, format: "fido-u2f");
        await Register(client, rsa: false, format: "packed-x5c");
        await Register(client, rsa: false, format: "tpm");
    }

    [Fact]
    public async Task PackedFullAttestationIsVerifiedWithTheStatementsAlgorithm()
    {
        HttpClient client = await _fx.SignedInClient();
        // an RS256 credential attested by an ES256 key; an ES256 credential attested by an ES384 key
        await Register(client, rsa: true, format: "packed-x5c");
        await Register(client, rsa: false, format: "packed-x5c-es384");
    }
}

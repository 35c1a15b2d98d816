using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CymeDor.Fido.Tests;

[Collection("fido")]
public class U2fTests
{
    private readonly FidoFixture _fx;

    public U2fTests(FidoFixture fx)
    {
        _fx = fx;
    }

    [Fact]
    public async Task EnrollsAndSignsWithTheTestAuthenticator()
    {
        HttpClient client = _fx.KeyClient();
        JObject registerRequest = await FidoFixture.Post(client, "api/u2f/pre-enroll", new { username = _fx.UserName });
        Assert.Equal("u2f_register_request", (string)registerRequest["type"]);
        JObject registerResponse = await FidoFixture.Post(client, "test/u2f_authenticator/enroll", registerRequest);
        registerResponse["username"] = _fx.UserName;
        JObject enrolled = await FidoFixture.Post(client, "api/u2f/enroll", registerResponse);
        Assert.True(0 == (int)enrolled["errorCode"], enrolled.ToString());

        JObject signRequest = await FidoFixture.Post(client, "api/u2f/pre-sign", new { username = _fx.UserName });
        Assert.Equal("u2f_sign_request", (string)signRequest["type"]);
        JObject signResponse = await FidoFixture.Post(client, "test/u2f_authenticator/sign", signRequest);
        signResponse["username"] = _fx.UserName;
        JObject signed = await FidoFixture.Post(client, "api/u2f/sign", signResponse);
        Assert.True(0 == (int)signed["errorCode"], signed.ToString());

        // the same answer again: its counter is no longer above the stored one
        Assert.Equal(9096, (int)(await FidoFixture.Post(client, "api/u2f/sign", signResponse))["errorCode"]);

        // a fresh answer whose signature bytes were altered
        signRequest = await FidoFixture.Post(client, "api/u2f/pre-sign", new { username = _fx.UserName });
        signResponse = await FidoFixture.Post(client, "test/u2f_authenticator/sign", signRequest);
        signResponse["username"] = _fx.UserName;
        byte[] data = SoftAuthenticatorBytes((string)signResponse["signatureData"]);
        data[^1] ^= 0x01;
        signResponse["signatureData"] = SoftAuthenticator.B64(data);
        Assert.Equal(9098, (int)(await FidoFixture.Post(client, "api/u2f/sign", signResponse))["errorCode"]);
    }

    [Fact]
    public async Task AKeyDisabledAfterTooManyFailedSignaturesNoLongerSignsIn()
    {
        // a user of its own with no FIDO token yet, so the key this test locks out is no other test's
        string userName = "u2flocked" + _fx.Suffix;
        await FidoFixture.Scalar(@"INSERT INTO `PartnerUser` (`Partner Id`, `Login Name`, `Login Password`, `First Name`,
                `Last Name`, `Admin Privilege`, `Super Admin Privilege`, `Created Date`)
            VALUES (@p, @u, 'Secret1!', 'Locked', 'User', 'N', 'N', NOW(6))", ("@p", _fx.TenantId), ("@u", userName));
        HttpClient client = _fx.KeyClient();
        JObject registerRequest = await FidoFixture.Post(client, "api/u2f/pre-enroll", new { username = userName });
        Assert.Equal("u2f_register_request", (string)registerRequest["type"]);
        JObject registerResponse = await FidoFixture.Post(client, "test/u2f_authenticator/enroll", registerRequest);
        registerResponse["username"] = userName;
        JObject enrolled = await FidoFixture.Post(client, "api/u2f/enroll", registerResponse);
        Assert.True(0 == (int)enrolled["errorCode"], enrolled.ToString());

        // a right answer is kept back while the same answer with altered signature bytes fails more
        // often than the tenant allows (10), which disables the key
        JObject signRequest = await FidoFixture.Post(client, "api/u2f/pre-sign", new { username = userName });
        JObject signResponse = await FidoFixture.Post(client, "test/u2f_authenticator/sign", signRequest);
        signResponse["username"] = userName;
        JObject badResponse = (JObject)signResponse.DeepClone();
        byte[] data = SoftAuthenticatorBytes((string)signResponse["signatureData"]);
        data[^1] ^= 0x01;
        badResponse["signatureData"] = SoftAuthenticator.B64(data);
        for (int i = 0; i < 11; i++)
        {
            Assert.Equal(9098, (int)(await FidoFixture.Post(client, "api/u2f/sign", badResponse))["errorCode"]);
        }
        Assert.Equal(1, Convert.ToInt32(await FidoFixture.Scalar("SELECT `Status` FROM `Device` WHERE `Assigned Partner User Id` = (SELECT `Id` FROM `PartnerUser` WHERE `Login Name` = @u)", ("@u", userName))));

        // the disabled key's right answer is refused
        JObject signed = await FidoFixture.Post(client, "api/u2f/sign", signResponse);
        Assert.True(9001 == (int)signed["errorCode"], signed.ToString());
    }

    private static byte[] SoftAuthenticatorBytes(string base64Url)
    {
        string s = base64Url.Replace('-', '+').Replace('_', '/');
        return System.Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }
}

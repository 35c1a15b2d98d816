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

    private static byte[] SoftAuthenticatorBytes(string base64Url)
    {
        string s = base64Url.Replace('-', '+').Replace('_', '/');
        return System.Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }
}

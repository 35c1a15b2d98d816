using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CymeDor.Fido.Tests;

/// <summary>FIDO UAF (api/uaf) and the conformance endpoints (api/test).</summary>
[Collection("fido")]
public class UafTests
{
    private const string Policy = "{\"accepted\":[[{\"aaid\":[\"ABCD#1234\"]}]],\"disallowed\":[]}";
    private readonly FidoFixture _fx;

    public UafTests(FidoFixture fx)
    {
        _fx = fx;
    }

    /// <summary>A FIDO2 key and a legacy sign-in session of the test user.</summary>
    private async Task<(SoftAuthenticator key, string session)> KeyAndSession()
    {
        HttpClient client = await _fx.SignedInClient();
        var key = new SoftAuthenticator();
        JObject options = await FidoFixture.Post(client, "api/fido/v2/attestation/options", new { fidoType = 25 });
        await FidoFixture.Post(client, "api/fido/v2/attestation/result", key.Attest((string)options["challenge"], FidoFixture.Origin));
        options = await FidoFixture.Post(_fx.KeyClient(), "api/fido/v2/assertion/options", new { username = _fx.UserName, fidoType = 25 });
        JObject signedIn = await FidoFixture.Post(_fx.KeyClient(), "api/fido/v2/assertion/result/legacy", key.Assert((string)options["challenge"], FidoFixture.Origin, 1));
        return (key, (string)signedIn["responseData"]["sessionToken"]);
    }

    [Fact]
    public async Task IssuesRegistrationAuthenticationAndDeregistrationRequests()
    {
        await FidoFixture.Scalar(@"INSERT INTO `FIDOPolicyJSON` (`partner_id`, `json`, `policy_type`) VALUES (@p, @j, 'Registration'), (@p, @j, 'Authentication')",
            ("@p", _fx.TenantId), ("@j", Policy));
        (_, string session) = await KeyAndSession();
        HttpClient client = _fx.KeyClient();

        JObject reg = await FidoFixture.Post(client, "api/uaf/get", new { op = "Reg", context = JsonConvert.SerializeObject(new { sessionToken = session }) });
        Assert.True(1200 == (int)reg["statusCode"], reg.ToString());
        JObject request = (JObject)JArray.Parse((string)reg["uafRequest"])[0];
        Assert.Equal("Reg", (string)request["header"]["op"]);
        Assert.Equal(_fx.UserName, (string)request["username"]);

        // an answer to that request from an authenticator this server has no metadata for
        string fcParams = SoftAuthenticator.B64(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(
            new { appID = (string)request["header"]["appID"], challenge = (string)request["challenge"], facetID = (string)request["header"]["appID"] })));
        byte[] aaid = Encoding.ASCII.GetBytes("ABCD#1234");
        byte[] krd = Tlv(0x3E03, [.. Tlv(0x2E0B, aaid), .. Tlv(0x2E0A, new byte[32])]);
        var answer = new[] { new { header = request["header"], fcParams, assertions = new[] { new { assertionScheme = "UAFV1TLV", assertion = SoftAuthenticator.B64(Tlv(0x3E01, krd)) } } } };
        JObject responded = await FidoFixture.Post(client, "api/uaf/respond", new { context = "{}", uafResponse = JsonConvert.SerializeObject(answer) });
        Assert.Equal(1400, (int)responded["statusCode"]);

        JObject auth = await FidoFixture.Post(client, "api/uaf/get", new { op = "Auth", context = "{}" });
        Assert.True(1200 == (int)auth["statusCode"], auth.ToString());
        Assert.Equal("Auth", (string)JArray.Parse((string)auth["uafRequest"])[0]["header"]["op"]);

        JObject dereg = await FidoFixture.Post(client, "api/uaf/get", new { op = "Dereg", context = JsonConvert.SerializeObject(new { sessionToken = session, deregisterAll = true }) });
        Assert.Equal(1500, (int)dereg["statusCode"]);
    }

    [Fact]
    public async Task ConformanceEndpointsFinishRegistrationAndPasswordlessSignIn()
    {
        if (await FidoFixture.Scalar("SELECT `Id` FROM `Partner` WHERE `Domain Name` = 'SP_QA'") == null)
        {
            await FidoFixture.Scalar("INSERT INTO `Partner` (`Partner Name`, `Domain Name`, `Printed Serial Number Prefix`) VALUES ('SP_QA', 'SP_QA', 'QA')");
        }
        HttpClient client = await _fx.SignedInClient();
        var key = new SoftAuthenticator(rsa: true);
        JObject options = await FidoFixture.Post(client, "api/fido/v2/attestation/options", new { fidoType = 25 });
        JObject registered = await FidoFixture.Post(client, "api/test/attestation/result", key.Attest((string)options["challenge"], FidoFixture.Origin));
        Assert.True("ok" == (string)registered["status"], registered.ToString());

        options = await FidoFixture.Post(client, "api/test/assertion/options", new { fidoType = 24 });
        JObject signedIn = await FidoFixture.Post(client, "api/test/assertion/result", key.Assert((string)options["challenge"], FidoFixture.Origin, 1));
        Assert.True("ok" == (string)signedIn["status"], signedIn.ToString());

        // a conformance user is made with a session on its first registration request
        string user = "conf" + _fx.Suffix;
        JObject get = await FidoFixture.Post(client, "api/test/get", new { op = "Reg", context = JsonConvert.SerializeObject(new { username = user }) });
        Assert.Equal(1491, (int)get["statusCode"]);
        Assert.NotNull(await FidoFixture.Scalar(@"SELECT s.`Id` FROM `PartnerUserSSOActivation` s JOIN `PartnerUser` u ON u.`Id` = s.`Partner User Id`
            WHERE u.`Login Name` = @u AND s.`Session Token Type` = 2", ("@u", user)));
    }

    [Fact]
    public async Task ConformanceAssertionOptionsForAnUnknownUserAnswerFailed()
    {
        if (await FidoFixture.Scalar("SELECT `Id` FROM `Partner` WHERE `Domain Name` = 'SP_QA'") == null)
        {
            await FidoFixture.Scalar("INSERT INTO `Partner` (`Partner Name`, `Domain Name`, `Printed Serial Number Prefix`) VALUES ('SP_QA', 'SP_QA', 'QA')");
        }
        JObject options = await FidoFixture.Post(_fx.KeyClient(), "api/test/assertion/options", new { username = "nobody" + _fx.Suffix, fidoType = 25 });
        Assert.True(200 == (int)options["httpStatus"], options.ToString());
        Assert.Equal("failed", (string)options["status"]);
    }

    [Fact]
    public async Task DeregistrationRemovesEveryRegistrationOfTheUser()
    {
        // a user of its own with a sign-in session and, per round, two registrations of one AAID
        int user = (int)await FidoFixture.Scalar(@"INSERT INTO `PartnerUser` (`Partner Id`, `Login Name`, `Login Password`, `First Name`,
                `Last Name`, `Admin Privilege`, `Super Admin Privilege`, `Created Date`) VALUES (@p, @u, 'Secret1!', 'Uaf', 'User', 'N', 'N', NOW(6));
            SELECT LAST_INSERT_ID();", ("@p", _fx.TenantId), ("@u", "dereg" + _fx.Suffix));
        string session = "dereg-session-" + _fx.Suffix;
        await FidoFixture.Scalar(@"INSERT INTO `PartnerUserSSOActivation` (`Partner Id`, `Partner User Id`, `SSO Mobile Session Token`,
                `Session Token Type`, `Session Token Expiration`) VALUES (@p, @i, @s, 1, DATE_ADD(NOW(6), INTERVAL 30 MINUTE))",
            ("@p", _fx.TenantId), ("@i", user), ("@s", session));
        HttpClient client = _fx.KeyClient();

        // the default deregistration, then deregisterAll
        foreach (object context in new object[] { new { sessionToken = session }, new { sessionToken = session, deregisterAll = true } })
        {
            string[] keys = { SoftAuthenticator.B64(Guid.NewGuid().ToByteArray()), SoftAuthenticator.B64(Guid.NewGuid().ToByteArray()) };
            foreach (string keyId in keys)
            {
                await FidoFixture.Scalar(@"INSERT INTO `DeviceFIDOApp` (`Partner Id`, `Partner User Id`, `KeyHandleB64`, `AAID`, `State`)
                    VALUES (@p, @i, @k, 'ABCD#1234', -1)", ("@p", _fx.TenantId), ("@i", user), ("@k", keyId));
            }
            JObject dereg = await FidoFixture.Post(client, "api/uaf/get", new { op = "Dereg", context = JsonConvert.SerializeObject(context) });
            Assert.True(1200 == (int)dereg["statusCode"], dereg.ToString());
            JArray authenticators = (JArray)JArray.Parse((string)dereg["uafRequest"])[0]["authenticators"];
            Assert.Equal(keys.OrderBy(k => k), authenticators.Select(a => (string)a["keyID"]).OrderBy(k => k));
            Assert.Equal(0L, await FidoFixture.Scalar("SELECT COUNT(*) FROM `DeviceFIDOApp` WHERE `Partner User Id` = @i", ("@i", user)));
        }
    }

    [Fact]
    public async Task FidoPushSendsTheUafRequestThroughFcm()
    {
        await FidoFixture.Scalar(@"INSERT INTO `FIDOPolicyJSON` (`partner_id`, `json`, `policy_type`) VALUES (@p, @j, 'Authentication');
            INSERT INTO `MobilePushNotification` (`Partner Id`, `Push Type`, `Partner User`, `Token`, `Partner User Id`) VALUES (@p, 1, @u, @t, @i)",
            ("@p", _fx.TenantId), ("@j", Policy), ("@u", _fx.UserName), ("@t", "fcm-uaf-" + _fx.Suffix), ("@i", _fx.UserId));
        JObject pushed = await FidoFixture.Post(_fx.KeyClient(), "api/fido/push/uaf", new { authnAccount = _fx.UserName, appName = "Portal", authnReason = "sign-in" });
        Assert.True(1200 == (int?)pushed["errorCode"], pushed.ToString());
        JArray sent = JArray.Parse(await new HttpClient().GetStringAsync("http://127.0.0.1:8091/sent"));
        JToken message = Assert.Single(sent, m => (string)m.SelectToken("body.message.token") == "fcm-uaf-" + _fx.Suffix)["body"]["message"];
        Assert.Equal("HIGH", (string)message["android"]["priority"]);
        Assert.Contains("\"op\":\"Auth\"", (string)message["android"]["data"]["pushRequest"].ToString().Replace(" ", "").Replace("\r", "").Replace("\n", ""));
    }

    [Fact]
    public async Task FidoPushAsksTheFidoServerForTheU2fSignRequestAndPushesIt()
    {
        // the FIDO server page (the 008 site's Fido/server.aspx) answering the pre_sign
        int port = new Random().Next(20000, 30000);
        using var server = new System.Net.HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        Task<(string auth, string body)> asked = Task.Run(async () =>
        {
            var context = await server.GetContextAsync();
            string body = await new System.IO.StreamReader(context.Request.InputStream).ReadToEndAsync();
            byte[] answer = Encoding.UTF8.GetBytes("{\"type\":\"u2f_sign_request\",\"SignRequest\":[{\"keyHandle\":\"a2g\",\"appId\":\"app\"}],\"errorCode\":0}");
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(answer);
            context.Response.Close();
            return (context.Request.Headers["Authorization"], body);
        });
        await FidoFixture.Scalar("INSERT INTO `MobilePushNotification` (`Partner Id`, `Push Type`, `Partner User`, `Token`, `Partner User Id`) VALUES (@p, 0, @u, @t, @i)",
            ("@p", _fx.TenantId), ("@u", _fx.UserName), ("@t", "apns-u2f-" + _fx.Suffix), ("@i", _fx.UserId));
        var settings = (DalsaRo.Configuration.IAppSettings)_fx.Services.GetService(typeof(DalsaRo.Configuration.IAppSettings));
        string configured = settings.FIDO.Common.FidoServerUrl;
        settings.FIDO.Common.FidoServerUrl = $"http://127.0.0.1:{port}/Fido/server.aspx";
        JObject pushed;
        try
        {
            pushed = await FidoFixture.Post(_fx.KeyClient(), "api/fido/push/u2f", new { authnAccount = _fx.UserName, appName = "Portal", authnReason = "sign-in" });
        }
        finally
        {
            settings.FIDO.Common.FidoServerUrl = configured;
        }
        Assert.True(0 == (int?)pushed["errorCode"], pushed.ToString());
        (string auth, string body) = await asked;
        Assert.StartsWith("Basic ", auth);
        Assert.Equal("pre_sign", (string)JObject.Parse(body)["type"]);
        JArray sent = JArray.Parse(await new HttpClient().GetStringAsync("http://127.0.0.1:8091/sent"));
        JToken message = Assert.Single(sent, m => (string)m.SelectToken("body.message.token") == "apns-u2f-" + _fx.Suffix)["body"]["message"];
        Assert.Equal("CATEGORY_U2F", (string)message["apns"]["payload"]["aps"]["category"]);
        Assert.Equal("u2f_sign_request", (string)message["apns"]["payload"]["pushRequest"]["fidoRequest"]["type"]);
    }

    private static byte[] Tlv(ushort tag, byte[] value)
    {
        var bytes = new byte[4 + value.Length];
        bytes[0] = (byte)tag; bytes[1] = (byte)(tag >> 8); bytes[2] = (byte)value.Length; bytes[3] = (byte)(value.Length >> 8);
        value.CopyTo(bytes, 4);
        return bytes;
    }
}

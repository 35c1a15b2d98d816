/*
 * Tests each API job end to end against the running server, each test on the fresh tenant its own
 * Api instance creates. A test seeds users and tokens, through the API or by writing rows
 * directly, calls one endpoint, and then checks the response, the database, or what the local
 * Twilio endpoint and the SMTP sink's record file captured. The OTP delivery tests take the code
 * out of the outgoing message and send it back to the validate endpoint, so delivery and
 * validation are checked together.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CymeDor.Tests;

/// <summary>One test a job of the API, over HTTP.</summary>
public class JobTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own tenant and logged-in
    /// admin before its body runs.
    /// </summary>
    private readonly Api _api = new();

    /// <summary>
    /// GET with neither API key nor bearer token. The status is asserted first, and the body is
    /// then parsed as JSON.
    /// </summary>
    private static JObject Get(string path, HttpStatusCode expected)
    {
        var response = Api.Http.GetAsync(path).Result;
        Assert.Equal(expected, response.StatusCode);
        return JObject.Parse(response.Content.ReadAsStringAsync().Result);
    }

    [Fact]
    public void Home_ReportsSettingsDatabaseAndBuild()
    {
        var home = Get("api/Home", HttpStatusCode.OK);
        Assert.Equal("yes", (string)home["appsettings_is_valid"]);
        Assert.Equal("yes", (string)home["database_can_connect"]);
        // The version must begin with a yyyy-MM-dd style date.
        Assert.Matches(@"^\d{4}-\d\d-\d\d", (string)home["version"]);
    }

    [Fact]
    public void Status_WithoutLicence_IsFailedWith503()
    {
        // Both routes must answer alike: 503 with a failed licence, while the database and
        // configuration still report OK.
        foreach (var path in new[] { "status", "api/status" })
        {
            var status = Get(path, HttpStatusCode.ServiceUnavailable);
            Assert.Equal("FAILED", (string)status["licenseStatus"]);
            Assert.Equal("OK", (string)status["mfaDatabaseStatus"]);
            Assert.Equal("OK", (string)status["configurationStatus"]);
        }
    }

    [Fact]
    public void Login_StoresSessionAndReturnsJwtOfIt()
    {
        var data = _api.Login(_api.Admin, "Admin-Pw1")["data"];
        // The middle segment of the JWT is its base64url payload. Decoding it reads the claims
        // without checking the signature.
        var payload = ((string)data["token"]).Split('.')[1];
        var claims = JObject.Parse(Encoding.UTF8.GetString(CymeDor.Utility.Base64Url.Decode(payload)));
        Assert.Equal("tenant admin", (string)claims["role"]);
        // The id claim is the row id of the stored session, and that row's SSO Name must be the
        // admin's login.
        Assert.Equal(_api.Admin, Api.Scalar("SELECT `SSO Name` FROM `PartnerUserSSOActivation` WHERE `Id` = @id", ("id", (string)claims["id"])));
        _api.Login(_api.Admin, "wrong", HttpStatusCode.BadRequest);
    }

    /// <summary>A user with a TOTP token; returns the token's serial number.</summary>
    private string UserWithToken(string user)
    {
        _api.AddUser(user, "pw");
        // Each test calls this once, so the serial number is distinct per tenant.
        var psn = "OR-" + _api.Id;
        // TOTP (type 1) with a 30-second step and drift 2, assigned to the new user instead of the
        // admin.
        _api.CreateToken(psn, 1, 30, 2, user);
        return psn;
    }

    /// <summary>
    /// Reads the requests the local Twilio endpoint recorded. Each entry is read for its To, kind,
    /// account and Body or Url fields.
    /// </summary>
    private static JArray Twilio() => JArray.Parse(Api.Http.GetStringAsync("http://127.0.0.1:8090/sent").Result);

    private void Validate(string user, string psn, string otp, HttpStatusCode expected = HttpStatusCode.OK) =>
        _api.Post("api/auth/otp/validate", new { username = user, psn, otp }, null, expected);

    [Fact]
    public void OtpRequestSms_SendsCodeThroughTwilioThatValidates()
    {
        var user = "sms-" + _api.Id;
        var psn = UserWithToken(user);
        // Only the API key is sent: the OTP request routes are called without a bearer token.
        _api.Post("api/auth/otp/request/sms", new { username = user, deviceSerialNumber = psn }, null);
        var phone = (string)Api.Scalar("SELECT `Cell Phone` FROM `PartnerUser` WHERE `Login Name` = @u", ("u", user));
        // AddUser gave this user a random cell number, so the last entry sent to it belongs to
        // this test.
        var message = Twilio().Last(m => (string)m["To"] == phone);
        Assert.Equal("Messages", (string)message["kind"]);
        // The account must equal the tenant's SMS Gateway User Name from the Api constructor,
        // which shows the tenant's own gateway account was used.
        Assert.Equal("AC" + _api.Id, (string)message["account"]);
        // The first run of six digits in the body is taken as the code.
        Validate(user, psn, Regex.Match((string)message["Body"], @"\d{6}").Value);
    }

    [Fact]
    public void OtpRequestEmail_SendsCodeBySmtpThatValidates()
    {
        var user = "mail-" + _api.Id;
        var psn = UserWithToken(user);
        _api.Post("api/auth/otp/request/email", new { username = user, deviceSerialNumber = psn }, null);
        // The sink writes one JSON object per line. The last one whose to list holds this user's
        // generated address carries the code.
        var mail = File.ReadAllLines(Path.Combine(Api.Root(), ".run", "smtp-sink.jsonl")).Select(JObject.Parse)
            .Last(m => m["to"].Values<string>().Contains(user + "@mfa.localhost"));
        Validate(user, psn, Regex.Match((string)mail["body"], @"\d{6}").Value);
    }

    [Fact]
    public void OtpRequestVoice_PlacesCallCarryingCodeThatValidates()
    {
        var user = "call-" + _api.Id;
        var psn = UserWithToken(user);
        _api.Post("api/auth/otp/request/voice", new { username = user, deviceSerialNumber = psn }, null);
        var phone = (string)Api.Scalar("SELECT `Cell Phone` FROM `PartnerUser` WHERE `Login Name` = @u", ("u", user));
        var call = Twilio().Last(m => (string)m["To"] == phone);
        Assert.Equal("Calls", (string)call["kind"]);
        // The voice call carries the code in the Url's msg parameter as base64url-encoded ASCII,
        // which is decoded here before validating.
        var msg = Regex.Match((string)call["Url"], "[?&]msg=([^&]+)").Groups[1].Value;
        Validate(user, psn, Encoding.ASCII.GetString(CymeDor.Utility.Base64Url.Decode(msg)));
    }

    [Fact]
    public void OtpActivateAndSync_CheckTwoCodesAndMoveTheCounter()
    {
        var psn = "HA-" + _api.Id;
        // HOTP (type 0) with window 10, assigned to the admin.
        var secret = _api.CreateToken(psn, 0, 10);
        // Activation takes two consecutive codes, counters 0 and 1.
        _api.Admin_("api/auth/otp/activate", new { username = _api.Admin, psn, otp1 = Api.Hotp(secret, 0), otp2 = Api.Hotp(secret, 1) });
        // Sync jumps ahead to counters 6 and 7. Counter 8 then validates, which shows the stored
        // counter moved past 7.
        _api.Admin_("api/auth/otp/sync", new { username = _api.Admin, psn, otp1 = Api.Hotp(secret, 6), otp2 = Api.Hotp(secret, 7) });
        Validate(_api.Admin, psn, Api.Hotp(secret, 8));
        // Repeating 7 and 8 is refused because the counter has already moved beyond them.
        _api.Admin_("api/auth/otp/sync", new { username = _api.Admin, psn, otp1 = Api.Hotp(secret, 7), otp2 = Api.Hotp(secret, 8) }, HttpStatusCode.BadRequest);
    }

    [Fact]
    public void AdminUserCreate_IsRefusedWithoutLicence()
    {
        // With no licence, user creation answers 500 and carries the message checked below.
        var response = _api.Admin_("api/admin/user/create", new { username = "new-" + _api.Id, password = "Pw-12345", role = "none" },
            HttpStatusCode.InternalServerError);
        Assert.Equal("The license is invalid.", (string)response["status"]["message"]);
    }

    [Fact]
    public void AdminUserFindListUpdate()
    {
        var user = "find-" + _api.Id;
        _api.AddUser(user, "pw");
        // userStatus true is expected to read back from find as 1.
        _api.Admin_("api/admin/user/update", new { username = user, firstName = "Renamed", userStatus = true });
        var found = _api.Admin_("api/admin/user/find", new { queryFilter = user })["data"]["users"].Single();
        Assert.Equal("Renamed", (string)found["firstName"]);
        Assert.Equal(1, (int)found["userStatus"]);
        // The list query is expected to treat the leading % as a wildcard. The filter must then
        // match exactly the logins ending in Id: the admin and this user.
        var listed = _api.Admin_("api/admin/user/list", new { queryFilter = "%" + _api.Id })["data"]["users"];
        Assert.Equal(new[] { _api.Admin, user }.OrderBy(x => x), listed.Select(u => (string)u["username"]).OrderBy(x => x));
    }

    [Fact]
    public void AdminUserChangePassword_StoresNewPasswordAndMailsUser()
    {
        var user = "pw-" + _api.Id;
        _api.AddUser(user, "Old-Pw1");
        _api.Admin_("api/admin/user/change-password", new { username = user, password = "New-Pw12" });
        _api.Login(user, "New-Pw12");
        _api.Login(user, "Old-Pw1", HttpStatusCode.BadRequest);
        // Any line of the sink's record may match, not just the last: a mail to the user's address
        // containing Password Change.
        Assert.Contains(File.ReadAllLines(Path.Combine(Api.Root(), ".run", "smtp-sink.jsonl")),
            line => line.Contains(user + "@mfa.localhost") && line.Contains("Password Change"));
    }

    [Fact]
    public void AdminUserPasswordRecovery_NeedsTheSignedRecoveryToken()
    {
        var user = "rec-" + _api.Id;
        var id = _api.AddUser(user, "Old-Pw1");
        // The recovery token and a one-hour expiry are written directly, so the test knows both.
        Api.Exec("UPDATE `PartnerUser` SET `Password Recovery Token` = @t, `Password Recovery Token Expiration Date` = NOW() + INTERVAL 1 HOUR WHERE `Id` = @id",
            ("t", "tok-" + _api.Id), ("id", id));
        // The expiry is read back from the database because the valid signature below is computed
        // over the token text followed by this DateTime's default string form.
        var expires = (DateTime)Api.Scalar("SELECT `Password Recovery Token Expiration Date` FROM `PartnerUser` WHERE `Id` = @id", ("id", id));
        var request = new { username = user, password = "New-Pw12", passwordRecoveryToken = "tok-" + _api.Id, passwordRecoveryTokenHash = "forged" };
        // A hash that is not that signature is refused with 400.
        _api.Admin_("api/admin/user/password-recovery-change-password", request, HttpStatusCode.BadRequest);
        // The with expression copies the anonymous request and changes only the hash.
        _api.Admin_("api/admin/user/password-recovery-change-password",
            request with { passwordRecoveryTokenHash = DalsaRo.Crypto.EncryptionTools.CreateSignature("tok-" + _api.Id + expires) });
        _api.Login(user, "New-Pw12");
    }

    [Fact]
    public void AdminUserDelete_RemovesTheUser()
    {
        var user = "del-" + _api.Id;
        var id = _api.AddUser(user, "pw");
        _api.Login(user, "pw");
        _api.Admin_("api/admin/user/delete", new { username = user, removeRelated = true });
        // COUNT(*) comes back as a long, hence 0L.
        Assert.Equal(0L, Api.Scalar("SELECT COUNT(*) FROM `PartnerUser` WHERE `Id` = @id", ("id", id)));
        _api.Login(user, "pw", HttpStatusCode.BadRequest);
    }

    [Fact]
    public void AdminTokenCreateFindAssignEnableDelete()
    {
        var psn = "AT-" + _api.Id;
        var user = "tok-" + _api.Id;
        _api.AddUser(user, "pw");
        _api.CreateToken(psn, 1, 30);
        // A token created without a username is assigned to the admin, as find shows.
        Assert.Equal(_api.Admin, (string)_api.Admin_("api/admin/token/find", new { psn, username = _api.Admin })["data"]["username"]);
        _api.Admin_("api/admin/token/unassign", new { psn, username = _api.Admin });
        _api.Admin_("api/admin/token/assign", new { psn, username = user });
        _api.Admin_("api/admin/token/disable", new { psn, username = user });
        // Disable is expected to set status 1, and enable returns it to 0.
        Assert.Equal(1, (int)_api.Admin_("api/admin/token/find", new { psn, username = user })["data"]["status"]);
        _api.Admin_("api/admin/token/enable", new { psn, username = user });
        Assert.Equal(0, (int)_api.Admin_("api/admin/token/find", new { psn, username = user })["data"]["status"]);
        _api.Admin_("api/admin/token/delete", new { psn, username = user });
        // Once the token is deleted, find answers 400.
        _api.Admin_("api/admin/token/find", new { psn, username = user }, HttpStatusCode.BadRequest);
    }

    [Fact]
    public void AdminTokenCreate_FidoTokenNeedsNoOathSection()
    {
        var psn = "FT-" + _api.Id;
        // A fido section with no oath section still creates the token, and its OTP Type column
        // holds the fido type 25.
        _api.Admin_("api/admin/token/create", new { psn, type = 8, status = 0, version = "1", fido = new { type = 25 } }, HttpStatusCode.Created);
        Assert.Equal(25, Convert.ToInt32(Api.Scalar("SELECT `OTP Type` FROM `Device` WHERE `Printed Serial Number` = @psn", ("psn", psn))));
    }

    [Fact]
    public void AdminTokenCreate_KeepsTheTokenAndItsUserInOneTenant()
    {
        // A second tenant with its own users, so the calls below cross tenants.
        var other = new Api();
        var psn = "XT-" + _api.Id;
        var oath = new { type = 1, digits = 6, timeStep = 30 };

        // a super admin naming another tenant names a user of it too: the token is not the caller's
        var superAdmin = "sa-" + _api.Id;
        _api.AddUser(superAdmin, "Super-Pw1", "S");
        var superToken = (string)_api.Login(superAdmin, "Super-Pw1")["data"]["token"];
        // partnerDomain names the other tenant by the Domain Name its Api constructor set,
        // cymedor- plus its Id. The call must answer 400.
        _api.Post("api/admin/token/create", new { partnerDomain = "cymedor-" + other.Id, psn, type = 8, status = 0, version = "1", oath },
            superToken, HttpStatusCode.BadRequest);

        // a sign-in session of another tenant's user names no user of this tenant
        var session = "session-" + other.Id;
        // A session row owned by the other tenant and its user. Its token text, sent as username,
        // must resolve to no user here, so the create answers 404.
        Api.Exec(@"INSERT INTO `PartnerUserSSOActivation` (`Partner Id`, `Partner User Id`, `SSO Mobile Session Token`, `Session Token Type`,
              `Session Token Expiration`) VALUES (@t, @u, @s, 1, NOW() + INTERVAL 30 MINUTE)",
            ("t", other.TenantId), ("u", other.AddUser("st-" + other.Id, "pw")), ("s", session));
        _api.Admin_("api/admin/token/create", new { psn, username = session, type = 8, status = 0, version = "1", oath }, HttpStatusCode.NotFound);

        // Neither refused create may have left a device row with this serial number.
        Assert.Equal(0L, Api.Scalar("SELECT COUNT(*) FROM `Device` WHERE `Printed Serial Number` = @psn", ("psn", psn)));
    }
}

/*
 * Checks rules shared by the site's doors through the Site helper. These cover refused and audited
 * partner credentials, an API key's limited rights, OTP replay and window, security-key signature
 * and counter checks, doors that need a session or a valid callback signature, and session-token
 * expiry. Tests that need a user enrol a fixed login with Site.Enroll, and several read
 * PartnerUserAudit or session rows back with Site.Sql to see what the server recorded.
 */
using System.Net.Http.Headers;
using System.Text;

namespace VelraVio.Tests;

/// <summary>The rules the doors rest on: partner credentials, API permissions, OTP windows and replay, sessions.</summary>
public class RuleTests
{
    [Fact]
    public void MissingOrWrongPartnerCredentialsAreRefusedAndAudited()
    {
        // The form door FindUser with an empty key answers with "8000" as its first value.
        Assert.Equal("8000", Site.Html("FindUser", "PUL=nobody", key: "")[0]);

        var missing = Site.Json(Site.Push, "find_user", new { username = "nobody" }, key: null);
        Assert.NotEqual(0, Site.Code(missing));

        // The marker in the username lets the audit query below find exactly this request.
        var marker = Guid.NewGuid().ToString("N");
        var auth = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(Site.Login + ":wrong-key")));
        var wrong = Site.Post(Site.U2F, $"{{\"type\":\"find_user\",\"username\":\"{marker}\"}}", auth);
        Assert.Equal(9101, Site.Code(wrong));
        // The correct key then succeeds, so the refusal above came from the key alone.
        Site.Enroll("rule-creds");
        var right = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(Site.Login + ":" + Site.Key)));
        Assert.Equal(0, Site.Code(Site.Post(Site.U2F, "{\"type\":\"get_verified_methods\",\"username\":\"rule-creds\"}", right)));
        // Exactly one audit row must hold 9101, the partner login and the marker.
        Assert.Equal("1", Site.Sql($"SELECT COUNT(*) FROM `PartnerUserAudit` WHERE `ResultCode`=9101 AND `ApiKeyName`='{Site.Login}' AND `RequestData` LIKE '%{marker}%'"));
    }

    [Fact]
    public void ApiKeyMayOnlyMakeTheCallsItsRightsAllow()
    {
        Site.Enroll("rule-perm");
        // The limited key may call find_user but gets 9131 on add_user.
        var find = Site.Json(Site.Oath, "find_user", new { username = "rule-perm" }, Site.LimitedLogin, Site.LimitedKey);
        Assert.Equal(0, Site.Code(find));
        var add = Site.Json(Site.Oath, "add_user", new { username = "rule-perm2", firstName = "A", lastName = "B" }, Site.LimitedLogin, Site.LimitedKey);
        Assert.Equal(9131, Site.Code(add));
    }

    [Fact]
    public void OtpIsRefusedWhenReplayedOrOutsideTheWindow()
    {
        Site.Enroll("rule-otp");
        Assert.Equal(0, Site.Code(Site.Json(Site.Oath, "validate_oath_otp", new { username = "rule-otp", otp = Site.Hotp(0) })));
        // Replaying counter 0 is refused.
        Assert.NotEqual(0, Site.Code(Site.Json(Site.Oath, "validate_oath_otp", new { username = "rule-otp", otp = Site.Hotp(0) })));
        // Counter 50 is refused as outside the window.
        Assert.NotEqual(0, Site.Code(Site.Json(Site.Oath, "validate_oath_otp", new { username = "rule-otp", otp = Site.Hotp(50) })));
        // Counter 3 is still accepted, so the refused 50 did not move the counter.
        Assert.Equal(0, Site.Code(Site.Json(Site.Oath, "validate_oath_otp", new { username = "rule-otp", otp = Site.Hotp(3) })));
    }

    [Fact]
    public void SecurityKeySignInNeedsItsOwnSignatureAndARisingCounter()
    {
        Site.Enroll("rule-u2f");
        var key = new SoftKey();
        Assert.Equal(0, Site.Code(key.Register("rule-u2f")));
        Assert.Equal(0, Site.Code(key.SignIn("rule-u2f", 5)));
        // Repeating counter 5 gives 9136.
        Assert.Equal(9136, Site.Code(key.SignIn("rule-u2f", 5)));
        // A second key on the same curve, so only the signature is wrong.
        using var other = System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256);
        Assert.Equal(9080, Site.Code(key.SignIn("rule-u2f", 6, other)));
        // Counter 7 passes after the refused 6.
        Assert.Equal(0, Site.Code(key.SignIn("rule-u2f", 7)));
    }

    [Fact]
    public void DoorsOfASignedInSessionOrOfTwilioRefuseCallersWithoutOne()
    {
        var fido = Site.Post("Fido/server.aspx", "{\"type\":\"find_user\",\"username\":\"rule-creds\"}");
        // Without a signed-in session, the Fido door answers with 6666 or 6667.
        Assert.Contains(Site.Code(fido), new[] { 6666, 6667 });

        Site.Enroll("rule-hook");
        var id = (string)Site.Json(Site.Push, "send_push_message", new { username = "rule-hook", appName = "tests" })["authnUserReqId"];
        // A forged sig on the logger callback must leave exactly one 9143 audit row for the user.
        Site.Get($"AuthServer/Logger.aspx?id={id}&sig=forged");
        Assert.Equal("1", Site.Sql($"SELECT COUNT(*) FROM `PartnerUserAudit` WHERE `ResultCode`=9143 AND `Result` LIKE '%bad sig forged%' AND `Partner User Id`=(SELECT `Id` FROM `PartnerUser` WHERE `Login Name`='rule-hook');"));
    }

    [Fact]
    public void SessionTokenIsRefusedOnceItsTimeIsUp()
    {
        Site.Enroll("rule-session");
        var token = (string)Site.Json(Site.Mobile, "create_session_token", new { username = "rule-session", pw = Site.Password, sessionTokenType = "1" })["sessionToken"];
        Assert.Equal(0, Site.Code(Site.Json(Site.Mobile, "is_session_token_valid", new { sessionToken = token })));
        // Moves the token's expiry a minute into the past. Both calls below must then return 9123.
        Site.Sql($"UPDATE `PartnerUserSSOActivation` SET `Session Token Expiration`=UTC_TIMESTAMP() - INTERVAL 1 MINUTE WHERE `SSO Mobile Session Token`='{token}';");
        Assert.Equal(9123, Site.Code(Site.Json(Site.Mobile, "is_session_token_valid", new { sessionToken = token })));
        Assert.Equal(9123, Site.Code(Site.Json(Site.Mobile, "find_account_by_mobile_session_token", new { sessionToken = token })));
    }
}

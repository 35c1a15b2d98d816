using System.Text.Json.Nodes;

namespace VelraVio.Tests;

/// <summary>One test a purpose, each through one of the site's doors.</summary>
public class DoorTests
{
    [Fact]
    public void ServerTimeComesFromTheHtmlDoorAndTheLegacyJsonRoute()
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var lines = Site.Html("GetSystemTime", "");
        Assert.Equal("0000", lines[0]);
        Assert.InRange(long.Parse(lines[2]), now - 60, now + 60);

        var json = Site.Json("api/mfa/v1", "get_system_time", login: null, key: null);
        Assert.Equal(0, Site.Code(json));
        Assert.InRange((long)json["systemTime"], now - 60, now + 60);
    }

    [Fact]
    public void EnrolledTokenValidatesItsOtpThroughBothDoors()
    {
        Site.Enroll("door-otp");
        Assert.Equal("0000", Site.Html("ValidateOtp", $"PUL=door-otp&O={Site.Hotp(0)}")[0]);
        var json = Site.Json(Site.Oath, "validate_oath_otp", new { username = "door-otp", otp = Site.Hotp(1) });
        Assert.Equal(0, Site.Code(json));
    }

    [Fact]
    public void TokenIsActivatedAndResynchronisedWithTwoConsecutiveCodes()
    {
        Site.Enroll("door-sync");
        Assert.Equal("0000", Site.Html("ActivateDevice", $"PUL=door-sync&PS=PSN-door-sync&O1={Site.Hotp(0)}&O2={Site.Hotp(1)}")[0]);
        Assert.Equal("0000", Site.Html("SynchronizeDevice", $"PUL=door-sync&PS=PSN-door-sync&O1={Site.Hotp(30)}&O2={Site.Hotp(31)}")[0]);
        Assert.Equal(0, Site.Code(Site.Json(Site.Oath, "validate_oath_otp", new { username = "door-sync", otp = Site.Hotp(32) })));
    }

    [Fact]
    public void UserIsAddedFoundUpdatedCheckedAndDeleted()
    {
        Site.Sql("DELETE FROM `PartnerUser` WHERE `Login Name`='door-user';");
        Assert.Equal(0, Site.Code(Site.Json(Site.U2F, "add_user", new { username = "door-user", firstName = "Door", lastName = "User", email = "door-user@localhost", pw = Site.Password })));
        Site.Sql("UPDATE `PartnerUser` SET `Password Expiration Date`=NOW(6) + INTERVAL 30 DAY WHERE `Login Name`='door-user';");
        Assert.Equal(0, Site.Code(Site.Json(Site.U2F, "update_user", new { username = "door-user", lastName = "Changed" })));
        Assert.Equal("Changed", (string)Site.Json(Site.U2F, "find_user", new { username = "door-user" })["lastName"]);
        Assert.Contains("door-user", Site.Json(Site.U2F, "find_users", new { queryFilter = "door-user", queryFilterType = "0" }).ToJsonString());
        Assert.Equal(0, Site.Code(Site.Json(Site.U2F, "validate_user", new { username = "door-user", pw = Site.Password })));
        Assert.Equal(0, Site.Code(Site.Json(Site.U2F, "delete_user", new { username = "door-user" })));
        Assert.NotEqual("0000", Site.Html("FindUser", "PUL=door-user")[0]);
    }

    [Fact]
    public void DevicesAreFoundDisabledUnassignedAndDeleted()
    {
        Site.Enroll("door-dev");
        var psn = "PSN-door-dev";
        Assert.Equal("door-dev", (string)Site.Json(Site.Oath, "find_device", new { psn })["username"]);
        Assert.Equal(0, Site.Code(Site.Json(Site.Oath, "disable_device", new { username = "door-dev", psn })));
        Assert.NotEqual(0, Site.Code(Site.Json(Site.Oath, "validate_oath_otp", new { username = "door-dev", otp = Site.Hotp(0) })));
        Assert.Equal(0, Site.Code(Site.Json(Site.Oath, "enable_device", new { username = "door-dev", psn })));
        Assert.Equal(0, Site.Code(Site.Json(Site.Oath, "unassign_device", new { username = "door-dev", psn })));
        Assert.Equal(0, (int)Site.Json(Site.Oath, "find_device", new { psn })["assigned"]);
        Assert.Equal(0, Site.Code(Site.Json(Site.Oath, "assign_device", new { username = "door-dev", psn })));
        Assert.Equal(0, Site.Code(Site.Json(Site.Oath, "delete_device", new { username = "door-dev", psn })));
        Assert.NotEqual(0, Site.Code(Site.Json(Site.Oath, "find_device", new { psn })));
    }

    [Fact]
    public void OtpSentBySmsValidatesAndAVoiceCallIsAnsweredWithTwiml()
    {
        Site.Enroll("door-sms");
        Site.Stub("http://127.0.0.1:8090/sent", HttpMethod.Delete);
        Assert.Equal(0, Site.Code(Site.Json(Site.Oath, "send_oath_otp", new { username = "door-sms", deliveryMethod = "sms" })));
        var sms = (string)JsonNode.Parse(Site.Stub("http://127.0.0.1:8090/sent")).AsArray().First(m => (string)m["kind"] == "Messages")["Body"];
        var code = System.Text.RegularExpressions.Regex.Match(sms, @"\d{6}").Value;
        Assert.Equal(0, Site.Code(Site.Json(Site.Oath, "validate_oath_otp", new { username = "door-sms", otp = code })));

        Assert.Equal(0, Site.Code(Site.Json(Site.Oath, "send_oath_otp", new { username = "door-sms", deliveryMethod = "call" })));
        var sent = JsonNode.Parse(Site.Stub("http://127.0.0.1:8090/sent")).AsArray();

        var twiml = Site.Get((string)sent.First(m => (string)m["kind"] == "Calls")["Url"]).Content.ReadAsStringAsync().Result;
        Assert.StartsWith("<?xml", twiml);
        Assert.Contains("<Say>", twiml);
        Assert.Contains("<Hangup />", twiml);
    }

    [Fact]
    public void SessionTokenIsCreatedCheckedAndExpired()
    {
        Site.Enroll("door-session");
        var token = (string)Site.Json(Site.Mobile, "create_session_token", new { username = "door-session", pw = Site.Password, sessionTokenDurationMinutes = "5" })["sessionToken"];
        Assert.Equal(0, Site.Code(Site.Json(Site.Mobile, "is_session_token_valid", new { sessionToken = token })));
        Assert.Equal(0, Site.Code(Site.Json(Site.Mobile, "expire_session_token", new { sessionToken = token })));
        Assert.Equal(9123, Site.Code(Site.Json(Site.Mobile, "is_session_token_valid", new { sessionToken = token })));
    }

    [Fact]
    public void PushAskedBySmsIsApprovedByTheSmsReplyOrCancelled()
    {
        Site.Enroll("door-push");
        var phone = "+1201555" + Random.Shared.Next(1000, 9999);
        Site.Sql($"UPDATE `PartnerUser` SET `Cell Phone`='{phone}' WHERE `Login Name`='door-push';");
        var id = (string)Site.Json(Site.Push, "send_push_message", new { username = "door-push", appName = "tests" })["authnUserReqId"];
        Assert.Equal(9116, Site.Code(Site.Json(Site.Push, "is_user_push_authenticated", new { username = "door-push", authnUserReqId = id })));
        var accountSid = Site.Sql("SELECT `SMS Gateway User Name` FROM `Partner` WHERE `Id`=1;");
        var twiml = Site.Get($"AuthServer/MessageReceiver.aspx?AccountSid={accountSid}&From={Uri.EscapeDataString(phone)}&Body=Y").Content.ReadAsStringAsync().Result;
        Assert.Contains("<Sms>", twiml);
        Assert.Equal(0, Site.Code(Site.Json(Site.Push, "is_user_push_authenticated", new { username = "door-push", authnUserReqId = id })));

        var cancelled = (string)Site.Json(Site.Push, "send_push_message", new { username = "door-push", appName = "tests" })["authnUserReqId"];
        Assert.Equal(0, Site.Code(Site.Json(Site.Push, "cancel_push_message", new { username = "door-push", authnUserReqId = cancelled })));
        Assert.Equal(9117, Site.Code(Site.Json(Site.Push, "is_user_push_authenticated", new { username = "door-push", authnUserReqId = cancelled })));
    }

    [Fact]
    public void LicenceInfoReportsThatNoLicenceFileExists()
    {
        var json = Site.Json(Site.Oath, "get_license");
        Assert.NotEqual(0, Site.Code(json));
        Assert.Contains("licence", (string)json["errorMessage"], StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public void HealthChecksAnswerOk()
    {
        Assert.Equal("OK", Site.Get("AuthServer/CheckServerHeartBeat.aspx").Content.ReadAsStringAsync().Result.Trim());
        Assert.StartsWith("OK", Site.Get("server/jsr223.aspx").Content.ReadAsStringAsync().Result.Trim());
    }

    [Fact]
    public void ApiProxyForwardsToThe003Api()
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "api/status/") { Content = new StringContent("", System.Text.Encoding.UTF8, "application/json") };
        var body = Site.Send(request);
        Assert.Contains("\"licenseStatus\":\"FAILED\"", body);
    }

    [Fact]
    public void TraceAndEventLogSyncAreAnswered()
    {
        Assert.Equal(0, Site.Code(Site.Json(Site.Oath, "trace", new { username = "door-otp", traceMessage = "from the tests" })));
        var sync = Site.Json(Site.Oath, "event_log_sync_start");
        Assert.Equal(0, Site.Code(sync));
        Assert.Equal("piped", (string)sync["format"]);
    }

    [Fact]
    public void SecurityKeyIsRegisteredSignsInAndIsDeleted()
    {
        Site.Enroll("door-u2f");
        var key = new SoftKey();
        Assert.Equal(0, Site.Code(key.Register("door-u2f")));
        Assert.Equal(0, Site.Code(key.SignIn("door-u2f", 1)));
        Assert.Equal(0, Site.Code(Site.Json(Site.U2F, "delete_all_keys", new { username = "door-u2f", appId = SoftKey.AppId })));
        Assert.Empty(Site.Json(Site.U2F, "pre_sign", new { username = "door-u2f", appId = SoftKey.AppId })["SignRequest"].AsArray());
    }
}

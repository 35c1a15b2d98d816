using System.Text.Json.Nodes;

namespace VelraVio.Tests;

/// <summary>One test a purpose, each through one of the site's doors.</summary>
public class DoorTests
{
    [Fact]
    public void ServerTimeComesFromTheHtmlDoorAndTheLegacyJsonRoute()
    {
        // Taken before the request, so the server's Unix time must fall within a minute either
        // way. For example, a now of 1000 accepts 940 through 1060.
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var lines = Site.Html("GetSystemTime", "");
        Assert.Equal("0000", lines[0]);
        Assert.InRange(long.Parse(lines[2]), now - 60, now + 60);

        // With null login and key, Json leaves out spAccountLoginName and spAccountLoginKey, so
        // this route must answer without partner credentials.
        var json = Site.Json("api/mfa/v1", "get_system_time", login: null, key: null);
        Assert.Equal(0, Site.Code(json));
        Assert.InRange((long)json["systemTime"], now - 60, now + 60);
    }

    [Fact]
    public void EnrolledTokenValidatesItsOtpThroughBothDoors()
    {
        // Enroll recreates door-otp with a new HOTP token of KeyHex, so its codes start again at
        // counter 0.
        Site.Enroll("door-otp");
        // The HTML door takes counter 0 and the JSON door then gets counter 1, the next code,
        // instead of reusing 0.
        Assert.Equal("0000", Site.Html("ValidateOtp", $"PUL=door-otp&O={Site.Hotp(0)}")[0]);
        var json = Site.Json(Site.Oath, "validate_oath_otp", new { username = "door-otp", otp = Site.Hotp(1) });
        Assert.Equal(0, Site.Code(json));
    }

    [Fact]
    public void EnrollUserRefusesAKeyOfAnotherLengthOrNotInBase64AndEnrolsNobody()
    {
        // Clearing the login first means the final count of zero shows that the refused calls
        // enrolled nobody, not that nothing was left from earlier.
        Site.Sql("DELETE FROM `PartnerUser` WHERE `Login Name`='door-badkey';");
        // Same fields that Enroll sends except the key and phone, so each assertion below varies
        // only the key parameter.
        var user = $"UFN=Test&ULN=User&ULO=door-badkey&ULP={Uri.EscapeDataString(Site.Password)}&UEM=door-badkey@localhost&DT=1&PWT=0&PWL=6&PWW=10&psn=PSN-door-badkey";
        // a 160-bit key, where the door takes 80 bits
        Assert.Equal(new[] { "8100", "SecretKey is invalid wrong length" }, Site.Html("EnrollUser", $"{user}&SKYH={Site.KeyHex}{Site.KeyHex}"));
        // "abc" has three characters, not a multiple of four, so it is not padded base64. The
        // SKYB64 path refuses it with the same 8100 code but its own message.
        Assert.Equal(new[] { "8100", "SKYB64 parameter is invalid" }, Site.Html("EnrollUser", $"{user}&SKYB64=abc"));
        // Sql returns the trimmed tab-separated output of mysql -N -B, so the count arrives as the
        // string "0".
        Assert.Equal("0", Site.Sql("SELECT COUNT(*) FROM `PartnerUser` WHERE `Login Name`='door-badkey';"));
    }

    [Fact]
    public void TokenIsActivatedAndResynchronisedWithTwoConsecutiveCodes()
    {
        Site.Enroll("door-sync");
        // Activation takes two consecutive codes, counters 0 and 1, together with the token's
        // serial.
        Assert.Equal("0000", Site.Html("ActivateDevice", $"PUL=door-sync&PS=PSN-door-sync&O1={Site.Hotp(0)}&O2={Site.Hotp(1)}")[0]);
        // Synchronisation jumps ahead to counters 30 and 31. The check at counter 32 below passes
        // only if the server followed that jump.
        Assert.Equal("0000", Site.Html("SynchronizeDevice", $"PUL=door-sync&PS=PSN-door-sync&O1={Site.Hotp(30)}&O2={Site.Hotp(31)}")[0]);
        Assert.Equal(0, Site.Code(Site.Json(Site.Oath, "validate_oath_otp", new { username = "door-sync", otp = Site.Hotp(32) })));
    }

    [Fact]
    public void UserAndTokenAreAddedFoundUpdatedCheckedAndDeleted()
    {
        // Removes leftovers of a previous run, the device by serial first and then the user, since
        // add_user creates this login afresh.
        Site.Sql("DELETE FROM `Device` WHERE `Printed Serial Number`='PSN-door-user'; DELETE FROM `PartnerUser` WHERE `Login Name`='door-user';");
        Assert.Equal(0, Site.Code(Site.Json(Site.U2F, "add_user", new { username = "door-user", firstName = "Door", lastName = "User", email = "door-user@localhost", pw = Site.Password })));
        // The same expiry step that Site.Enroll takes. validate_user near the end relies on it.
        Site.Sql("UPDATE `PartnerUser` SET `Password Expiration Date`=NOW(6) + INTERVAL 30 DAY WHERE `Login Name`='door-user';");
        // otpType "0" with KeyHex gives the same key as enrolled tokens, so Hotp(0) validates
        // next. The whole answer is the failure message if deviceId is missing.
        var device = Site.Json(Site.U2F, "add_oath_device", new { username = "door-user", secretKeyHex = Site.KeyHex, otpType = "0", psn = "PSN-door-user" });
        Assert.False(string.IsNullOrEmpty((string)device["deviceId"]), device.ToJsonString());
        Assert.Equal(0, Site.Code(Site.Json(Site.U2F, "validate_oath_otp", new { username = "door-user", otp = Site.Hotp(0) })));
        Assert.Equal(0, Site.Code(Site.Json(Site.U2F, "update_user", new { username = "door-user", lastName = "Changed" })));
        // find_user must already return the last name that update_user just set.
        Assert.Equal("Changed", (string)Site.Json(Site.U2F, "find_user", new { username = "door-user" })["lastName"]);
        // find_users is checked only by the login appearing anywhere in the serialised answer.
        Assert.Contains("door-user", Site.Json(Site.U2F, "find_users", new { queryFilter = "door-user", queryFilterType = "0" }).ToJsonString());
        Assert.Equal(0, Site.Code(Site.Json(Site.U2F, "validate_user", new { username = "door-user", pw = Site.Password })));
        Assert.Equal(0, Site.Code(Site.Json(Site.U2F, "delete_user", new { username = "door-user" })));
        // Once the user is deleted, the HTML FindUser door must answer with some code other than
        // "0000".
        Assert.NotEqual("0000", Site.Html("FindUser", "PUL=door-user")[0]);
    }

    [Fact]
    public void DevicesAreFoundDisabledUnassignedAndDeleted()
    {
        Site.Enroll("door-dev");
        var psn = "PSN-door-dev";
        // The methods array must list "otp" for a user enrolled with an HOTP token.
        Assert.Contains("otp", Site.Json(Site.Oath, "get_verified_methods", new { username = "door-dev" })["methods"].AsArray().Select(m => (string)m));
        // Looking up by serial alone must name the owning user.
        Assert.Equal("door-dev", (string)Site.Json(Site.Oath, "find_device", new { psn })["username"]);
        Assert.Equal(0, Site.Code(Site.Json(Site.Oath, "disable_device", new { username = "door-dev", psn })));
        // While the token is disabled, even its first code, counter 0, is refused.
        Assert.NotEqual(0, Site.Code(Site.Json(Site.Oath, "validate_oath_otp", new { username = "door-dev", otp = Site.Hotp(0) })));
        Assert.Equal(0, Site.Code(Site.Json(Site.Oath, "enable_device", new { username = "door-dev", psn })));
        Assert.Equal(0, Site.Code(Site.Json(Site.Oath, "unassign_device", new { username = "door-dev", psn })));
        // After unassign, find_device still finds the token but reports assigned as the number 0.
        Assert.Equal(0, (int)Site.Json(Site.Oath, "find_device", new { psn })["assigned"]);
        Assert.Equal(0, Site.Code(Site.Json(Site.Oath, "assign_device", new { username = "door-dev", psn })));
        Assert.Equal(0, Site.Code(Site.Json(Site.Oath, "delete_device", new { username = "door-dev", psn })));
        // After delete_device the lookup by serial must fail with a nonzero code.
        Assert.NotEqual(0, Site.Code(Site.Json(Site.Oath, "find_device", new { psn })));
    }

    [Fact]
    public void OtpSentBySmsValidatesAndAVoiceCallIsAnsweredWithTwiml()
    {
        Site.Enroll("door-sms");
        var phone = Site.Phone("door-sms");
        Assert.Equal(0, Site.Code(Site.Json(Site.Oath, "send_oath_otp", new { username = "door-sms", deliveryMethod = "sms" })));
        // Twilio returns only the records sent to this number. The first "Messages" one is the
        // SMS.
        var sms = (string)Site.Twilio(phone).First(m => (string)m["kind"] == "Messages")["Body"];
        // Takes the first run of six digits in the SMS body as the code.
        var code = System.Text.RegularExpressions.Regex.Match(sms, @"\d{6}").Value;
        Assert.Equal(0, Site.Code(Site.Json(Site.Oath, "validate_oath_otp", new { username = "door-sms", otp = code })));

        Assert.Equal(0, Site.Code(Site.Json(Site.Oath, "send_oath_otp", new { username = "door-sms", deliveryMethod = "call" })));
        var twiml = Site.Get((string)Site.Twilio(phone).First(m => (string)m["kind"] == "Calls")["Url"]).Content.ReadAsStringAsync().Result;
        Assert.StartsWith("<?xml", twiml);
        Assert.Contains("<Say>", twiml);
        Assert.Contains("<Hangup />", twiml);
    }

    [Fact]
    public void SessionTokenIsCreatedCheckedAndExpired()
    {
        Site.Enroll("door-session");
        // Creates a five-minute token from the user's password. The returned sessionToken is the
        // only handle used afterwards.
        var token = (string)Site.Json(Site.Mobile, "create_session_token", new { username = "door-session", pw = Site.Password, sessionTokenDurationMinutes = "5" })["sessionToken"];
        Assert.Equal("door-session", (string)Site.Json(Site.Mobile, "find_account_by_mobile_session_token", new { sessionToken = token })["username"]);
        Assert.Equal(0, Site.Code(Site.Json(Site.Mobile, "is_session_token_valid", new { sessionToken = token })));
        Assert.Equal(0, Site.Code(Site.Json(Site.Mobile, "expire_session_token", new { sessionToken = token })));
        // Once expired, the same check answers 9123 instead of 0.
        Assert.Equal(9123, Site.Code(Site.Json(Site.Mobile, "is_session_token_valid", new { sessionToken = token })));
    }

    [Fact]
    public void PushIsApprovedByTheSmsReplyOrThePhonesAppOrCancelled()
    {
        Site.Enroll("door-push");
        var phone = Site.Phone("door-push");
        // Sent without a deliveryMethod, and approved below by an SMS reply from the user's
        // number.
        var id = (string)Site.Json(Site.Push, "send_push_message", new { username = "door-push", appName = "tests" })["authnUserReqId"];
        // 9116 is what is_user_push_authenticated answers while this request is not yet approved.
        Assert.Equal(9116, Site.Code(Site.Json(Site.Push, "is_user_push_authenticated", new { username = "door-push", authnUserReqId = id })));
        // The reply must name the tenant's gateway account. Site's static constructor fills it
        // when empty.
        var accountSid = Site.Sql("SELECT `SMS Gateway User Name` FROM `Partner` WHERE `Id`=1;");
        // Body "Y" is the approving reply. The number is URL-encoded because of its leading "+".
        var smsReply = $"AuthServer/MessageReceiver.aspx?AccountSid={accountSid}&From={Uri.EscapeDataString(phone)}&Body=Y";
        // a reply without Twilio's signature approves nothing
        Site.Get(smsReply);
        Assert.Equal(9116, Site.Code(Site.Json(Site.Push, "is_user_push_authenticated", new { username = "door-push", authnUserReqId = id })));
        // Twilio signs its webhook's URL with the account's auth token (HMAC-SHA1)
        var authToken = Site.Sql("SELECT `SMS Gateway Password` FROM `Partner` WHERE `Id`=1;");
        using var signed = new HttpRequestMessage(HttpMethod.Get, smsReply);
        // The signed string is Site.Url joined with the relative path and query, which is the
        // absolute URL the request reaches, encoded as base64.
        signed.Headers.Add("X-Twilio-Signature", Convert.ToBase64String(new System.Security.Cryptography.HMACSHA1(System.Text.Encoding.UTF8.GetBytes(authToken)).ComputeHash(System.Text.Encoding.UTF8.GetBytes(Site.Url + smsReply))));
        var twiml = Site.Send(signed);
        // The signed reply is answered with TwiML that sends an SMS back.
        Assert.Contains("<Sms>", twiml);
        Assert.Equal(0, Site.Code(Site.Json(Site.Push, "is_user_push_authenticated", new { username = "door-push", authnUserReqId = id })));

        // The token's unique identifier serves as deviceId for the phone's own provisioning call.
        var tokenId = Site.Sql("SELECT `Unique Identifier` FROM `Device` WHERE `Printed Serial Number`='PSN-door-push';");
        var pushToken = "push-" + Guid.NewGuid().ToString("N");
        // Null login and key send no partner credentials. The phone authenticates with the token
        // id and the user's password.
        Assert.Equal(0, Site.Code(Site.Json(Site.Push, "provision_device", new { deviceId = tokenId, pw = Site.Password, token = pushToken, pushType = "1", deviceName = "phone" }, null, null)));
        var appId = (string)Site.Json(Site.Push, "send_push_message", new { username = "door-push", appName = "tests", deliveryMethod = "pushapp" })["authnUserReqId"];
        Assert.Contains(pushToken, Site.Stub("http://127.0.0.1:8091/sent"));
        // Plays the phone app's answer: a tap_auth_response naming the request and the push token.
        // Doubled braces are literal braces in the interpolated string.
        var reply = Site.Post("AuthServer/MessageReceiver.aspx?Id=1", $"{{\"type\":\"tap_auth_response\",\"appReqId\":\"{appId}\",\"errorCode\":0,\"token\":\"{pushToken}\"}}");
        Assert.Equal(0, Site.Code(reply));
        Assert.Equal(0, Site.Code(Site.Json(Site.Push, "is_user_push_authenticated", new { username = "door-push", authnUserReqId = appId })));

        var cancelled = (string)Site.Json(Site.Push, "send_push_message", new { username = "door-push", appName = "tests" })["authnUserReqId"];
        Assert.Equal(0, Site.Code(Site.Json(Site.Push, "cancel_push_message", new { username = "door-push", authnUserReqId = cancelled })));
        // A cancelled request answers 9117, not the pending 9116.
        Assert.Equal(9117, Site.Code(Site.Json(Site.Push, "is_user_push_authenticated", new { username = "door-push", authnUserReqId = cancelled })));
    }

    [Fact]
    public void PushIsCancelledWithAKeyThatMaySendPushOnly()
    {
        // an API key with the push right alone (ApiPermissionsEnum.SendOneTimePasswordPush = 1 << 16)
        Site.Sql(@"INSERT INTO `PartnerApi` (`Partner Id`,`Created Date`,`Created By Partner User Id`,`Description`,`Access Login`,`Access Key`,`Access Rights`)
              SELECT 1, NOW(6), 1, 'site tests', 'sitetests-push', 'sitetests-push-key', '65536' FROM DUAL WHERE NOT EXISTS (SELECT 1 FROM `PartnerApi` WHERE `Access Login`='sitetests-push');");
        // Enrols a login of its own, apart from door-push.
        Site.Enroll("door-push-key");
        // Gives the user a phone number before sending, as the previous push test does. The number
        // itself is not needed here.
        Site.Phone("door-push-key");
        var id = (string)Site.Json(Site.Push, "send_push_message", new { username = "door-push-key", appName = "tests" })["authnUserReqId"];
        // Only this call uses the push-only key. The send and the final check use the full key.
        var cancel = Site.Json(Site.Push, "cancel_push_message", new { username = "door-push-key", authnUserReqId = id }, "sitetests-push", "sitetests-push-key");
        // The whole answer becomes the failure message, so a refusal shows its error.
        Assert.True(Site.Code(cancel) == 0, cancel.ToJsonString());
        Assert.Equal(9117, Site.Code(Site.Json(Site.Push, "is_user_push_authenticated", new { username = "door-push-key", authnUserReqId = id })));
    }

    [Fact]
    public void LicenceInfoReportsThatNoLicenceFileExists()
    {
        // Sent with no fields beyond the type and the partner login.
        var json = Site.Json(Site.Oath, "get_license");
        Assert.NotEqual(0, Site.Code(json));
        // The message is matched case-insensitively on "licence", with that spelling.
        Assert.Contains("licence", (string)json["errorMessage"], StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public void HealthChecksAnswerOk()
    {
        // The heartbeat body, trimmed, must be exactly "OK". The second check needs it only at the
        // start.
        Assert.Equal("OK", Site.Get("AuthServer/CheckServerHeartBeat.aspx").Content.ReadAsStringAsync().Result.Trim());
        Assert.StartsWith("OK", Site.Get("server/jsr223.aspx").Content.ReadAsStringAsync().Result.Trim());
    }

    [Fact]
    public void ApiProxyForwardsToThe003Api()
    {
        // A GET carrying an empty JSON body and content type.
        using var request = new HttpRequestMessage(HttpMethod.Get, "api/status/") { Content = new StringContent("", System.Text.Encoding.UTF8, "application/json") };
        var body = Site.Send(request);
        // The forwarded answer must report licenseStatus as FAILED.
        Assert.Contains("\"licenseStatus\":\"FAILED\"", body);
    }

    [Fact]
    public void TraceAndEventLogSyncAreAnswered()
    {
        Assert.Equal(0, Site.Code(Site.Json(Site.Oath, "trace", new { username = "door-otp", traceMessage = "from the tests" })));
        var sync = Site.Json(Site.Oath, "event_log_sync_start");
        Assert.Equal(0, Site.Code(sync));
        // The sync start must answer with a format of "piped".
        Assert.Equal("piped", (string)sync["format"]);
    }

    [Fact]
    public void SecurityKeyIsRegisteredSignsInThroughBothDoorsAndIsDeleted()
    {
        Site.Enroll("door-u2f");
        // A new SoftKey per registration. Its Handle identifies the key in the rows queried below.
        var key = new SoftKey();
        Assert.Equal(0, Site.Code(key.Register("door-u2f")));
        // The second argument rises from 1 to 2 between the JSON and HTML sign-ins.
        Assert.Equal(0, Site.Code(key.SignIn("door-u2f", 1)));
        Assert.Equal(0, Site.Code(key.SignIn("door-u2f", 2, html: true)));
        // The key's row Id, found by its base64 handle, is the deviceId that
        // update_fido_device_name takes.
        var keyId = Site.Sql($"SELECT `Id` FROM `DeviceFIDOApp` WHERE `KeyHandleB64`='{key.Handle}';");
        Assert.Equal(0, Site.Code(Site.Json(Site.U2F, "update_fido_device_name", new { username = "door-u2f", deviceId = keyId, userDefinedName = "desk key" })));
        // The HTML PreSign answer must contain a line that is exactly the new name.
        Assert.Contains("desk key", Site.Html("PreSign", $"PUL=door-u2f&AID={Uri.EscapeDataString(SoftKey.AppId)}"));
        Assert.Equal(0, Site.Code(Site.Json(Site.U2F, "delete_stale_keys", new { username = "door-u2f" })));
        // Deletes the single key by handle, with securityKeyType "keyHandle".
        Assert.Equal(0, Site.Code(Site.Json(Site.U2F, "delete_key", new { username = "door-u2f", appId = SoftKey.AppId, securityKeyName = key.Handle, securityKeyType = "keyHandle" })));
        // Two new keys are registered, so delete_all_keys has more than one key to remove.
        Assert.Equal(0, Site.Code(new SoftKey().Register("door-u2f")));
        Assert.Equal(0, Site.Code(new SoftKey().Register("door-u2f")));
        Assert.Equal(0, Site.Code(Site.Json(Site.U2F, "delete_all_keys", new { username = "door-u2f", appId = SoftKey.AppId })));
        // With no keys left, pre_sign's SignRequest array must be empty.
        Assert.Empty(Site.Json(Site.U2F, "pre_sign", new { username = "door-u2f", appId = SoftKey.AppId })["SignRequest"].AsArray());
    }

    [Fact]
    public void TokenIsProvisionedByQrCodeAndByThePhoneWhichRegistersForPush()
    {
        var tokenId = Site.Enroll("door-prov");
        Assert.StartsWith("otpauth://hotp/", Site.Html("ProvisionQRCode", "PUL=door-prov")[2]);
        var html = Site.Html("ProvisionDevice", $"PUL=door-prov&PUP={Uri.EscapeDataString(Site.Password)}&DID={tokenId}&PID=phone-1");
        Assert.Equal("0000", html[0]);
        // Assert.Contains on the array needs one line equal to the key hex, not a substring of
        // some line.
        Assert.Contains(Site.KeyHex, html);

        var provisioned = Site.Json(Site.Push, "provision_device", new { deviceId = tokenId, pw = Site.Password, token = "push-1", pushType = "1", deviceName = "phone" }, null, null);
        Assert.Equal(0, Site.Code(provisioned));
        // provisionToken is the credential the phone uses for the update and delete below.
        var provisionToken = (string)provisioned["provisionToken"];
        Assert.Equal(0, Site.Code(Site.Json(Site.Push, "update_push_user_device", new { deviceId = tokenId, provisionToken, oldToken = "push-1", newToken = "push-2", pushType = "1" }, null, null)));
        // The database row must now hold the new push token.
        Assert.Equal("push-2", Site.Sql($"SELECT `Token` FROM `MobilePushNotification` WHERE `Device Id`=(SELECT `Id` FROM `Device` WHERE `Unique Identifier`='{tokenId}');"));
        Assert.Equal(0, Site.Code(Site.Json(Site.Push, "delete_push_user_device", new { deviceId = tokenId, provisionToken }, null, null)));
        // After delete_push_user_device no push row remains for the token.
        Assert.Equal("0", Site.Sql($"SELECT COUNT(*) FROM `MobilePushNotification` WHERE `Device Id`=(SELECT `Id` FROM `Device` WHERE `Unique Identifier`='{tokenId}');"));
        // With format base64, QRCodeURL is a PNG data URI.
        Assert.StartsWith("data:image/png;base64,", (string)Site.Json(Site.Oath, "get_oath_device_qrcode", new { username = "door-prov", tokenId, format = "base64" })["QRCodeURL"]);
        Assert.Equal(0, Site.Code(Site.Json(Site.Oath, "send_device_activation", new { username = "door-prov", psn = "PSN-door-prov", deliveryMethod = "email" })));
    }

    [Fact]
    public void AppTokenEnrolledWithoutATypeIsTheAppToken003Provisions()
    {
        // Passes PWT=1 and PWL=6 without DT, replacing Enroll's default token fields.
        var tokenId = Site.Enroll("door-app", "PWT=1&PWL=6");
        // the door's usage (offline allowed) asks for no credentials: the token id alone provisions it
        using var request = new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1:5080/api/mobile/token/provision")
        {
            Content = new StringContent($"{{\"tuid\":\"{tokenId}\"}}", System.Text.Encoding.UTF8, "application/json")
        };
        // The answer is kept only as the failure message. The provision date in the database is
        // what is checked.
        var answer = Site.Send(request);
        // 003 dates the provisioning of its mobile app's tokens only
        Assert.True(Site.Sql($"SELECT `Provision Date` IS NOT NULL FROM `Device` WHERE `Unique Identifier`='{tokenId}';") == "1", answer);
    }

    [Fact]
    public void OtpIsValidatedInPinModeAndHandsOutOfflineCodes()
    {
        Site.Enroll("door-pin");
        // The code at counter 0 is sent with the pin 123456.
        Assert.Equal(0, Site.Code(Site.Json(Site.Oath, "validate_otp_pin_mode", new { username = "door-pin", otp = Site.Hotp(0), pin = "123456" })));
        var lines = Site.Html("ValidateOtp", $"PUL=door-pin&O={Site.Hotp(1)}&OCODES=3");
        Assert.Equal("0000", lines[0]);
        Assert.Equal(3, lines[3].Split(',').Length);
    }

    [Fact]
    public void OcraTokenGetsAServerChallenge()
    {
        // PWT=3 replaces the default PWT=0 while keeping DT, PWL and PWW.
        Site.Enroll("door-ocra", "DT=1&PWT=3&PWL=6&PWW=10");
        var lines = Site.Html("CreateServerChallenge", "PUL=door-ocra");
        Assert.Equal("0000", lines[0]);
        Assert.Matches(@"^\d{6}$", lines[2]);
    }

    [Fact]
    public void HtmlDoorsSendAnOtpAndAPushBySmsAndRecordATransaction()
    {
        Site.Enroll("door-html");
        var phone = Site.Phone("door-html");
        Assert.Equal("0000", Site.Html("SendOTP", "PUL=door-html&ENM=0")[0]);
        Assert.Equal("0000", Site.Html("SendPush", "PUL=door-html&ANM=tests&ENM=0")[0]);
        Assert.Equal(2, Site.Twilio(phone).Count(m => (string)m["kind"] == "Messages"));

        // "REF-" plus the first eight hex characters of a GUID, so the row looked up below comes
        // from this run.
        var reference = "REF-" + Guid.NewGuid().ToString("N")[..8];
        Assert.Equal("0000", Site.Html("UpdateTransactionStatus", $"PUL=door-html&APC=123456&RC={reference}&PSMS=0&PEML=0&APT=1")[0]);
        Assert.Equal("Y", Site.Sql($"SELECT `Approved` FROM `PartnerUserTransaction` WHERE `Transaction Reference Code`='{reference}';"));
    }

    [Fact]
    public void MobileAppProvisionsItsSsoAccountAndApps()
    {
        Site.Enroll("door-sso");
        var uniqueId = Guid.NewGuid().ToString("N");
        // The activation row ties PIN 654321 and a fresh unique id to door-sso's Id. The two calls
        // below present both.
        Site.Sql($"INSERT INTO `PartnerUserSSOActivation` (`Partner Id`,`Partner User Id`,`Password`,`Unique Id`) SELECT 1, `Id`, '654321', '{uniqueId}' FROM `PartnerUser` WHERE `Login Name`='door-sso';");
        Assert.Equal("0000", Site.Html("ProvisionSSO", $"PIN=654321&DID={uniqueId}&PID=phone-1")[0]);
        Assert.Equal("0000", Site.Html("ProvisionSSOApps", $"PIN=654321&DID={uniqueId}&PID=phone-1")[0]);
    }

    [Fact]
    public void PasswordIsRecoveredByEmailAndChanged()
    {
        Site.Enroll("door-pw");
        Assert.Equal(0, Site.Code(Site.Json(Site.Oath, "send_password_recovery", new { account = "door-pw", resetPasswordUrl = "http://127.0.0.1:8082/reset.aspx" })));
        // Mails lists the newest message last, so Last picks this run's email. The pattern
        // captures rid as word characters and mid as digits.
        var link = System.Text.RegularExpressions.Regex.Match(Site.Mails().Last(m => m.Contains("door-pw@localhost")), @"rid=(\w+)&mid=(\d+)");
        // The rid in the link must equal the recovery token stored for the user.
        Assert.Equal(Site.Sql("SELECT `Password Recovery Token` FROM `PartnerUser` WHERE `Login Name`='door-pw';"), link.Groups[1].Value);
        Assert.Equal(0, Site.Code(Site.Json(Site.Oath, "password_recovery_change_password", new { rid = link.Groups[1].Value, mid = link.Groups[2].Value, pw = "Recovered1!" })));
        Assert.Equal(0, Site.Code(Site.Json(Site.Oath, "change_user_password", new { username = "door-pw", pw = "24681357" })));
        // Expiry is set again after both password changes and before validate_user, as after
        // enrolment.
        Site.Sql("UPDATE `PartnerUser` SET `Password Expiration Date`=NOW(6) + INTERVAL 30 DAY WHERE `Login Name`='door-pw';");
        Assert.Equal(0, Site.Code(Site.Json(Site.Oath, "validate_user", new { username = "door-pw", pw = "24681357" })));
    }

    [Fact]
    public void DirectorySyncAddsTheUsersItIsSent()
    {
        Site.Sql("DELETE FROM `PartnerUser` WHERE `Login Name`='door-sync-ad';");
        // last true and group 0 with a single user object whose Status is "enabled".
        var sync = Site.Json(Site.Oath, "directory_sync_start", new { last = true, group = 0, adusers = new[] { new { Username = "door-sync-ad", GivenName = "Dir", SirName = "User", Email = "door-sync-ad@localhost", Status = "enabled" } } });
        // The whole answer becomes the failure message if the sync is refused.
        Assert.True(Site.Code(sync) == 0, sync.ToJsonString());
        Assert.Equal("1", Site.Sql("SELECT COUNT(*) FROM `PartnerUser` WHERE `Login Name`='door-sync-ad';"));
    }

    [Fact]
    public void DirectorySyncOfAListWithAnEntryThatIsNoUserAddsNobody()
    {
        Site.Sql("DELETE FROM `PartnerUser` WHERE `Login Name`='door-sync-part';");
        // The list mixes a user object with a bare string. The whole sync must be refused and even
        // the valid entry left out.
        var sync = Site.Json(Site.Oath, "directory_sync_start", new { last = true, group = 0, adusers = new object[] { new { Username = "door-sync-part", GivenName = "Dir", SirName = "User", Email = "door-sync-part@localhost", Status = "enabled" }, "door-sync-other" } });
        Assert.NotEqual(0, Site.Code(sync));
        Assert.Equal("0", Site.Sql("SELECT COUNT(*) FROM `PartnerUser` WHERE `Login Name`='door-sync-part';"));
    }

    [Fact]
    public void PhoneDeletingItsPushRegistrationWithAnotherProvisionTokenIsRefused()
    {
        var tokenId = Site.Enroll("door-push-del");
        Assert.Equal(0, Site.Code(Site.Json(Site.Push, "provision_device", new { deviceId = tokenId, pw = Site.Password, token = "push-1", pushType = "1", deviceName = "phone" }, null, null)));
        // A provisionToken other than the one issued is refused.
        Assert.NotEqual(0, Site.Code(Site.Json(Site.Push, "delete_push_user_device", new { deviceId = tokenId, provisionToken = "another" }, null, null)));
        // The refused delete leaves the push row in place, so the count stays 1.
        Assert.Equal("1", Site.Sql($"SELECT COUNT(*) FROM `MobilePushNotification` WHERE `Device Id`=(SELECT `Id` FROM `Device` WHERE `Unique Identifier`='{tokenId}');"));
    }

    [Fact]
    public void PushByVoiceCallIsApprovedByAKeyPressOnTheListenersGather()
    {
        Site.Enroll("door-ivr");
        var phone = Site.Phone("door-ivr");
        var id = (string)Site.Json(Site.Push, "send_push_message", new { username = "door-ivr", appName = "tests", deliveryMethod = "pushvoice" })["authnUserReqId"];
        var twiml = Site.Get((string)Site.Twilio(phone).First(m => (string)m["kind"] == "Calls")["Url"]).Content.ReadAsStringAsync().Result;
        // Captures the Gather's action attribute. HtmlDecode turns the &amp; entities back into &
        // so the URL can be requested.
        var action = System.Net.WebUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Match(twiml, "<Gather [^>]*action=\"([^\"]+)\"").Groups[1].Value);
        var accountSid = Site.Sql("SELECT `SMS Gateway User Name` FROM `Partner` WHERE `Id`=1;");
        // Digits=1 and the tenant's account id are appended with "&" after the action's existing
        // query. The spoken answer must contain "approved".
        Assert.Contains("approved", Site.Get($"{action}&Digits=1&AccountSid={accountSid}").Content.ReadAsStringAsync().Result);
        Assert.Equal(0, Site.Code(Site.Json(Site.Push, "is_user_push_authenticated", new { username = "door-ivr", authnUserReqId = id })));
    }
}

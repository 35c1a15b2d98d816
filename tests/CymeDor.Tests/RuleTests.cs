using System.Net;
using Xunit;

namespace CymeDor.Tests;

/// <summary>The rules the jobs rest on: OTP windows and replay, password formats, role checks.</summary>
public class RuleTests
{
    private readonly Api _api = new();

    private void Validate(string psn, string otp, HttpStatusCode expected) =>
        _api.Post("api/auth/otp/validate", new { username = _api.Admin, psn, otp }, null, expected);

    [Fact]
    public void Totp_AcceptsCodesWithinDriftOnceAndRefusesOthers()
    {
        var psn = "TW-" + _api.Id;
        var secret = _api.CreateToken(psn, 1, 30, 2);
        Validate(psn, Api.Totp(secret, 4), HttpStatusCode.BadRequest);
        Validate(psn, Api.Totp(secret, -1), HttpStatusCode.OK);
        Validate(psn, Api.Totp(secret, -1), HttpStatusCode.BadRequest);
        Validate(psn, Api.Totp(secret), HttpStatusCode.OK);
    }

    [Fact]
    public void Hotp_LooksAheadWithinWindowAndRefusesReplay()
    {
        var psn = "HW-" + _api.Id;
        var secret = _api.CreateToken(psn, 0, 5);
        Validate(psn, Api.Hotp(secret, 5), HttpStatusCode.BadRequest);
        Validate(psn, Api.Hotp(secret, 3), HttpStatusCode.OK);
        Validate(psn, Api.Hotp(secret, 3), HttpStatusCode.BadRequest);
        Validate(psn, Api.Hotp(secret, 2), HttpStatusCode.BadRequest);
        Validate(psn, Api.Hotp(secret, 4), HttpStatusCode.OK);
    }

    /// <summary>
    /// A tenant on the local key provider stores passwords encrypted and opens stored token keys
    /// with the server key; codes of the key the token create handed out validate.
    /// </summary>
    [Fact]
    public void LocalKeyProvider_OpensPasswordsAndTokenKeys()
    {
        Api.Exec("UPDATE `PartnerSettings` SET `EncyptionType` = 1 WHERE `Partner Id` = @t", ("t", _api.TenantId));
        var user = "local-" + _api.Id;
        _api.AddUser(user, "pw");
        _api.Admin_("api/admin/user/change-password", new { username = user, password = "Local-Pw1" });
        Assert.NotEqual("Local-Pw1", Api.Scalar("SELECT `Login Password` FROM `PartnerUser` WHERE `Login Name` = @u", ("u", user)));
        _api.Login(user, "Local-Pw1");
        var psn = "LK-" + _api.Id;
        var secret = _api.CreateToken(psn, 0, 5);
        Assert.NotEqual(secret, Api.Scalar("SELECT `Secret Key` FROM `Device` WHERE `Printed Serial Number` = @p", ("p", psn)));
        Validate(psn, Api.Hotp(secret, 0), HttpStatusCode.OK);
    }

    /// <summary>
    /// On the local key provider a user update reads the format of the opened stored password, as
    /// without a provider: a stored hash is not replaced by a password in another format.
    /// </summary>
    [Fact]
    public void LocalKeyProvider_UserUpdateKeepsTheStoredPasswordFormat()
    {
        Api.Exec("UPDATE `PartnerSettings` SET `EncyptionType` = 1 WHERE `Partner Id` = @t", ("t", _api.TenantId));
        var user = "local-fmt-" + _api.Id;
        _api.AddUser(user, "pw");
        var hash = Convert.ToBase64String(System.Security.Cryptography.SHA512.HashData(System.Text.Encoding.ASCII.GetBytes("Typed-Pw1")));
        _api.Admin_("api/admin/user/change-password", new { username = user, password = "{SHA512}" + hash });
        var refused = _api.Admin_("api/admin/user/update", new { username = user, password = "New-Pw12" }, HttpStatusCode.BadRequest);
        Assert.Equal("Password format mismatch.", (string)refused["status"]["message"]);
        _api.Login(user, "{SHA512}Typed-Pw1");
    }

    /// <summary>
    /// An OCRA token answers the time-based challenge its client and server keys give (the client
    /// side computed as the API computes it).
    /// </summary>
    [Fact]
    public void Ocra_AcceptsTheCurrentClientChallengeResponse()
    {
        var psn = "OC-" + _api.Id;
        var token = _api.Admin_("api/admin/token/create", new
        {
            psn, type = 8, status = 0, version = "1", oath = new { type = 3, digits = 6, timeStep = 30, timeDrift = 0 }
        }, HttpStatusCode.Created)["data"].ToObject<SolvoVex.Entity.Device>();
        var settings = new DalsaRo.Configuration.AppSettings();
        var none = new DalsaRo.Crypto.KeyManagement(DalsaRo.Crypto.KeyManagement.KeyManagementProvider.None, settings);
        while (DateTimeOffset.UtcNow.ToUnixTimeSeconds() % 30 > 25) Thread.Sleep(500); // the challenge holds for one 30 s step
        var response = new CymeDor.Services.OtpService(null, settings).CalculateClientChallenge(none, token);
        Validate(psn, "12345", HttpStatusCode.BadRequest);
        Validate(psn, response, HttpStatusCode.OK);
    }

    /// <summary>
    /// An OCRA response is keyed with the whole shared key, a leading zero byte too, as a token
    /// keys it (RFC 6287; the question is left empty, so its field stays zero).
    /// </summary>
    [Theory]
    [InlineData("3132333435363738393031323334353637383930")]
    [InlineData("0032333435363738393031323334353637383930")]
    public void Ocra_IsKeyedWithTheWholeSharedKey(string key)
    {
        const string suite = "OCRA-1:HOTP-SHA1-6:QN08";
        var hash = System.Security.Cryptography.HMACSHA1.HashData(Convert.FromHexString(key),
            System.Text.Encoding.ASCII.GetBytes(suite).Concat(new byte[1 + 128]).ToArray());
        var code = (System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(hash.AsSpan(hash[^1] & 0xf)) & 0x7fffffff) % 1000000;
        Assert.Equal(code.ToString("D6"), DalsaRo.Crypto.OathAuthenticationApi.GenerateOcraLocal(suite, key, "", "", "", "", ""));
    }

    [Fact]
    public void SentCode_IsRefusedOnceExpiredAndThenCleared()
    {
        var psn = "SX-" + _api.Id;
        _api.CreateToken(psn, 1, 30, 2);
        Api.Exec("UPDATE `Device` SET `SendOTP` = '424242', `SendOTP Expiration Date` = NOW() - INTERVAL 1 MINUTE WHERE `Printed Serial Number` = @p", ("p", psn));
        Validate(psn, "424242", HttpStatusCode.BadRequest);
        Assert.Equal(DBNull.Value, Api.Scalar("SELECT `SendOTP` FROM `Device` WHERE `Printed Serial Number` = @p", ("p", psn)));
    }

    [Fact]
    public void ExpiredTenant_IsAuditedOnValidation()
    {
        var psn = "EX-" + _api.Id;
        var secret = _api.CreateToken(psn, 1, 30, 2);
        Api.Exec("UPDATE `PartnerSettings` SET `Expiration Date` = NOW() - INTERVAL 1 DAY WHERE `Partner Id` = @t", ("t", _api.TenantId));
        Validate(psn, Api.Totp(secret), HttpStatusCode.OK);
        Assert.Equal(1L, Api.Scalar("SELECT COUNT(*) FROM `PartnerUserAudit` WHERE `Partner Id` = @t AND `ResultCode` = @c",
            ("t", _api.TenantId), ("c", (int)CymeDor.Constants.ResponseStatusCode.PartnerExpired)));
    }

    /// <summary>
    /// A stored hash is compared with the typed password hashed the same way; the typed password
    /// names its format by the same prefix, and one in another format is refused.
    /// </summary>
    [Theory]
    [InlineData("{SHA512}")]
    [InlineData("{MD5}")]
    public void StoredHashedPassword_SignsInOnlyInItsFormat(string prefix)
    {
        var typed = System.Text.Encoding.ASCII.GetBytes("Typed-Pw1");
        var hash = prefix == "{MD5}" ? System.Security.Cryptography.MD5.HashData(typed) : System.Security.Cryptography.SHA512.HashData(typed);
        var user = "fmt-" + _api.Id;
        _api.AddUser(user, prefix + Convert.ToBase64String(hash));
        _api.Login(user, prefix + "Typed-Pw1");
        _api.Login(user, prefix + "Other-Pw1", HttpStatusCode.BadRequest);
        _api.Login(user, "Typed-Pw1", HttpStatusCode.BadRequest);
    }

    [Fact]
    public void SaltedPassword_SplitsHashAndSaltAndHashesTypedTextWithTheSalt()
    {
        var salt = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 };
        var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.ASCII.GetBytes("Typed-Pw1").Concat(salt).ToArray());
        var stored = SolvoVex.Entity.PartnerUser.GetPartnerUserPassword("{SSHA256}" + Convert.ToBase64String(hash.Concat(salt).ToArray()));
        Assert.Equal(salt, stored.PasswordHashSalt);
        Assert.Equal(Convert.ToBase64String(hash), stored.PasswordText);
        Assert.Equal(stored.PasswordText, SolvoVex.Entity.PartnerUser.HashLoginPasswordB64(stored, "Typed-Pw1"));
        Assert.NotEqual(stored.PasswordText, SolvoVex.Entity.PartnerUser.HashLoginPasswordB64(stored, "Other-Pw1"));
    }

    /// <summary>A stored hash of a password with accented letters matches that password (its UTF-8 bytes) and no other.</summary>
    [Fact]
    public void SaltedPassword_WithAccentedLetters_MatchesOnlyItself()
    {
        var salt = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 };
        var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("Pässwort-1").Concat(salt).ToArray());
        var stored = SolvoVex.Entity.PartnerUser.GetPartnerUserPassword("{SSHA256}" + Convert.ToBase64String(hash.Concat(salt).ToArray()));
        Assert.Equal(stored.PasswordText, SolvoVex.Entity.PartnerUser.HashLoginPasswordB64(stored, "Pässwort-1"));
        Assert.NotEqual(stored.PasswordText, SolvoVex.Entity.PartnerUser.HashLoginPasswordB64(stored, "Pösswort-1"));
    }

    [Fact]
    public void PlainAndResetPasswords()
    {
        var user = "plain-" + _api.Id;
        _api.AddUser(user, "Typed-Pw1");
        _api.Login(user, "Typed-Pw1");
        _api.Login(user, "typed-pw1", HttpStatusCode.BadRequest);
        _api.AddUser("reset-" + _api.Id, "{RESET}Typed-Pw1");
        _api.Login("reset-" + _api.Id, "{RESET}Typed-Pw1", HttpStatusCode.BadRequest);
    }

    [Fact]
    public void RoleChecks_NoKey401_NoToken401_WrongRole403()
    {
        _api.Post("api/auth/user/authenticate", new { username = _api.Admin, password = "Admin-Pw1" }, null, HttpStatusCode.Unauthorized, apiKey: false);
        _api.Post("api/admin/user/find", new { queryFilter = _api.Admin }, null, HttpStatusCode.Unauthorized);
        _api.Post("api/admin/user/find", new { queryFilter = _api.Admin }, _api.AdminToken + "x", HttpStatusCode.Unauthorized);
        var user = "role-" + _api.Id;
        _api.AddUser(user, "pw", "1");
        var token = (string)_api.Login(user, "pw")["data"]["token"];
        _api.Post("api/admin/token/find", new { psn = "none" }, token, HttpStatusCode.Forbidden);
        _api.Post("api/auth/otp/sync", new { username = user, psn = "none", otp1 = "1", otp2 = "2" }, token, HttpStatusCode.Forbidden);
    }
}

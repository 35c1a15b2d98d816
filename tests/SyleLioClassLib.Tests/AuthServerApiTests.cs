/*
 * Exercises AuthServerApi against a shared Tenant: partner credentials and key permissions with
 * their audit rows, HOTP, TOTP and OCRA checks, password and session-token expiry, QR
 * provisioning, codes sent by SMS and email, push approval, resync, provisioning, key deletion,
 * and U2F registration and sign-in. Most tests enrol their own user under a distinct login. They
 * drive the api, then check its return value with ErrorCode or the rows it changed. Expected codes
 * and signatures come from helpers written here or from rows read back through the same
 * Connection.
 */
using System;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Enums;
using Xunit;

namespace SyleLioClassLib.Tests
{
    /// <summary>
    /// One Tenant serves every test of the class, so each test uses its own login name to keep its
    /// users and devices apart.
    /// </summary>
    public class AuthServerApiTests : IClassFixture<Tenant>
    {
        private readonly Tenant _t;
        public AuthServerApiTests(Tenant tenant) { _t = tenant; }

        /// <summary>
        /// Counts audit rows for a result code whose ApiKeyName is the tenant login. Rows stored
        /// with Partner Id -1 count too, so a failed partner login is found whichever partner id it
        /// was logged with.
        /// </summary>
        private long AuditRows(int resultCode) => Convert.ToInt64(_t.Conn.Scalar(
            "SELECT COUNT(*) FROM [PartnerUserAudit] WHERE ([Partner Id]=@p0 OR [Partner Id]=-1) AND [ResultCode]=@p1 AND [ApiKeyName]=@p2", _t.Partner.Id, resultCode, _t.Login));

        [Fact]
        public void PartnerCredentialsAndApiKeyPermissionsAreCheckedAndAudited()
        {
            var api = _t.Api();
            // The tenant's own auth-server login and password, asking for Everything, resolve to
            // the tenant's partner and leave one audit row with result code 0.
            Assert.Equal(_t.Partner.Id, api.IsApiRequestAuthorized(_t.Conn, _t.Login, _t.Password, ApiPermissionsEnum.Everything, AuditAction.FindUser).Id);
            Assert.Equal(1, AuditRows(0));

            // A wrong partner password gives null, sets ErrorCode to PartnerLoginFailed and logs
            // one audit row with that code.
            Assert.Null(api.IsApiRequestAuthorized(_t.Conn, _t.Login, "wrong", ApiPermissionsEnum.GetUserStatus, AuditAction.FindUser));
            Assert.Same(AuditResultCode.PartnerLoginFailed, api.ErrorCode);
            Assert.Equal(1, AuditRows(AuditResultCode.PartnerLoginFailed.Code));

            var key = "k" + _t.Login;
            // Adds an API key whose Access Rights holds the numeric values of GetUserStatus and
            // SESSION_TOKEN, joined by ';'.
            _t.Conn.Execute("INSERT INTO [PartnerApi] ([Partner Id],[Created Date],[Created By Partner User Id],[Access Login],[Access Key],[Access Rights]) VALUES (@p0,UTC_TIMESTAMP(),0,@p1,'secret',@p2)",
                _t.Partner.Id, key, (int)ApiPermissionsEnum.GetUserStatus + ";" + (int)ApiPermissionsEnum.SESSION_TOKEN);
            // For this key the test expects FindUserByLogin combined with DeleteDevice to pass.
            // DeleteDevice alone must fail with code 9131, and Everything must fail as well.
            Assert.NotNull(api.IsApiRequestAuthorized(_t.Conn, key, "secret", ApiPermissionsEnum.FindUserByLogin | ApiPermissionsEnum.DeleteDevice, AuditAction.FindUser));
            Assert.Null(api.IsApiRequestAuthorized(_t.Conn, key, "secret", ApiPermissionsEnum.DeleteDevice, AuditAction.DeleteDevice));
            Assert.Equal(9131, api.ErrorCode.Code);
            Assert.Null(api.IsApiRequestAuthorized(_t.Conn, key, "secret", ApiPermissionsEnum.Everything, AuditAction.ExpireSessionToken));
        }

        [Fact]
        public void HotpCodesAreAcceptedInTheWindowOnceAndInOrder()
        {
            // RFC 4226 appendix D: key "12345678901234567890", counters 0, 1, 5
            _t.Enrol("hotp", "pw", OTPType.HOTP, "3132333435363738393031323334353637383930");
            var api = _t.Api();
            // The counter-0 code passes once. Sending it again fails as OTPInvalid, so a counter
            // already used is never accepted twice.
            Assert.True(api.ValidateOtp(_t.Conn, _t.Partner, "hotp", "755224", null), api.ErrorMsg);
            Assert.False(api.ValidateOtp(_t.Conn, _t.Partner, "hotp", "755224", null));
            Assert.Same(AuditResultCode.OTPInvalid, api.ErrorCode);
            // The counter-5 code passes after counter 0, so unused counters in between are
            // skipped. The counter-1 code must then fail because it lies behind the counter just
            // used.
            Assert.True(api.ValidateOtp(_t.Conn, _t.Partner, "hotp", "254676", null), api.ErrorMsg);
            Assert.False(api.ValidateOtp(_t.Conn, _t.Partner, "hotp", "287082", null));

            // offline codes: the next counters (6, 7) after the one matched (counter 5 -> next 6)
            Assert.True(api.ValidateOtpOfflineCodes(_t.Conn, _t.Partner, "hotp", "287922", null, 2), api.ErrorMsg);
            // Offline codes come back as one comma-separated string in counter order. ValidateOtp
            // then refuses the first of them.
            Assert.Equal("162583,399871", api.OfflineCodes);
            Assert.False(api.ValidateOtp(_t.Conn, _t.Partner, "hotp", "162583", null));
        }

        /// <summary>RFC 6238 TOTP (SHA-1, 30 s, 6 digits), written here independently of the code under test.</summary>
        private static string Totp(string keyHex, long step)
        {
            // Turns each pair of hex digits into one key byte, so 40 hex characters give a 20-byte
            // key.
            var key = Enumerable.Range(0, keyHex.Length / 2).Select(i => Convert.ToByte(keyHex.Substring(i * 2, 2), 16)).ToArray();
            // BitConverter gives the machine's byte order; reversing it gives the big-endian
            // 8-byte counter the RFC needs on little-endian machines.
            var msg = Enumerable.Reverse(BitConverter.GetBytes(step)).ToArray();
            var h = new System.Security.Cryptography.HMACSHA1(key).ComputeHash(msg);
            // Dynamic truncation: the low four bits of the last HMAC byte choose an offset from 0
            // to 15, and four bytes are read from there.
            int o = h[19] & 0xf;
            // The top bit is masked off so the 31-bit value stays positive before the modulo.
            int bin = ((h[o] & 0x7f) << 24) | (h[o + 1] << 16) | (h[o + 2] << 8) | h[o + 3];
            // Modulo 10^6, padded to six digits so a value like 123 becomes "000123". With the
            // appendix key, step 0 yields 755224, the HOTP counter-0 code.
            return (bin % 1000000).ToString("D6");
        }

        /// <summary>
        /// Current 30-second step since the Unix epoch. The seconds are cast to long before the
        /// integer division, so 90 and 119 seconds both give step 3.
        /// </summary>
        private static long Now => (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds / 30;

        [Fact]
        public void TotpCodeIsAcceptedOnceAndFailuresLockTheToken()
        {
            const string key = "3132333435363738393031323334353637383930";
            _t.Enrol("totp", "pw", OTPType.TOTP, key);
            var api = _t.Api();
            // The code of the current step passes once; the same code again must fail.
            Assert.True(api.ValidateOtp(_t.Conn, _t.Partner, "totp", Totp(key, Now), null), api.ErrorMsg);
            Assert.False(api.ValidateOtp(_t.Conn, _t.Partner, "totp", Totp(key, Now), null));
            // The first wrong code is reported as OTPInvalid. The second is reported as
            // MaximumFailedOTPRequestsExceeded. After that even the next step's correct code is
            // refused, so the token stays locked.
            Assert.False(api.ValidateOtp(_t.Conn, _t.Partner, "totp", "000000", null));
            Assert.Same(AuditResultCode.OTPInvalid, api.ErrorCode);
            Assert.False(api.ValidateOtp(_t.Conn, _t.Partner, "totp", "000001", null));
            Assert.Same(AuditResultCode.MaximumFailedOTPRequestsExceeded, api.ErrorCode);
            Assert.False(api.ValidateOtp(_t.Conn, _t.Partner, "totp", Totp(key, Now + 1), null));
        }

        [Fact]
        public void OcraServerCodeAndUserAnswerFollowTheTokensChallengeKeys()
        {
            _t.Enrol("ocra", "pw", OTPType.OCRA, "3132333435363738393031323334353637383930");
            // Reads the enrolled device row to get its SecretKey and its two challenge keys,
            // SecretKeyChallengeClient and SecretKeyChallengeServer.
            var d = new Database.InterfaceDevice().FindDeviceByPrintedSerialNumber(_t.Conn,
                new Database.InterfacePartnerUser().FindPartnerUserByLoginName(_t.Conn, _t.Partner.Id, "ocra").Id, null)[0];
            var km = new DalsaRo.Crypto.KeyManagement(DalsaRo.Crypto.KeyManagement.KeyManagementProvider.None);
            // HOTP of the current time step under one hex challenge key. Two of these,
            // concatenated, form the OCRA question.
            string Hotp(string k) => DalsaRo.Crypto.OathAuthenticationApi.Hotp(km, Org.BouncyCastle.Utilities.Encoders.Hex.Decode(k), Now, false, 10, DalsaRo.Crypto.OathAuthenticationApi.OTPShaEnum.Sha1);
            string Ocra(string q) => DalsaRo.Crypto.OathAuthenticationApi.GenerateOcraLocal("OCRA-1:HOTP-SHA1-6:QN10", d.SecretKey, "", q, "", "", "");

            var api = _t.Api();
            Assert.True(api.CreateServerChallenge(_t.Conn, _t.Partner, "ocra", null), api.ErrorMsg);
            // The server code is OCRA over client-key code then server-key code. The user's answer
            // swaps the order, and that answer passes only once.
            Assert.Equal(Ocra(Hotp(d.SecretKeyChallengeClient) + Hotp(d.SecretKeyChallengeServer)), api.OcraServerCode);
            var answer = Ocra(Hotp(d.SecretKeyChallengeServer) + Hotp(d.SecretKeyChallengeClient));
            Assert.True(api.ValidateOtp(_t.Conn, _t.Partner, "ocra", answer, null), api.ErrorMsg);
            Assert.False(api.ValidateOtp(_t.Conn, _t.Partner, "ocra", answer, null));
        }

        [Fact]
        public void PasswordsAndSessionTokensExpire()
        {
            // A TOTP user with no key, used here only for password and session-token checks.
            _t.Enrol("sess", "Secret1", OTPType.TOTP, null);
            var api = _t.Api();
            Assert.Null(api.ValidateUser(_t.Conn, _t.Partner, "sess", "wrong"));
            Assert.Same(AuditResultCode.PartnerUserLoginFailed, api.ErrorCode);

            var session = api.CreateSessionToken(_t.Conn, _t.Partner, "sess", "Secret1", 5, SecureSSOSessionTokenTypeEnum.SSO, "127.0.0.1");
            Assert.NotNull(session);
            // An SSO token checked with the same user and IP passes until ExpireTokenSession.
            // After that the check fails as SessionTokenInvalid.
            Assert.True(api.IsSessionTokenValidBySessionTokenId(_t.Conn, _t.Partner, "sess", session.SSOMobileSessionToken, "127.0.0.1"), api.ErrorMsg);
            Assert.True(api.ExpireTokenSession(_t.Conn, _t.Partner, "sess", session.SSOMobileSessionToken, "127.0.0.1"));
            Assert.False(api.IsSessionTokenValidBySessionTokenId(_t.Conn, _t.Partner, "sess", session.SSOMobileSessionToken, "127.0.0.1"));
            Assert.Same(AuditResultCode.SessionTokenInvalid, api.ErrorCode);

            var once = api.CreateSessionToken(_t.Conn, _t.Partner, "sess", "Secret1", 5, SecureSSOSessionTokenTypeEnum.OneTime, "127.0.0.1");
            // A OneTime token passes its first check, made without user or IP, and fails the
            // second.
            Assert.True(api.IsSessionTokenValidBySessionTokenId(_t.Conn, _t.Partner, null, once.SSOMobileSessionToken, null));
            Assert.False(api.IsSessionTokenValidBySessionTokenId(_t.Conn, _t.Partner, null, once.SSOMobileSessionToken, null));

            // Moving the password expiry a day into the past makes the correct password fail with
            // code 9105.
            _t.Conn.Execute("UPDATE [PartnerUser] SET [Password Expiration Date]=@p0 WHERE [Partner Id]=@p1 AND [Login Name]='sess'", DateTime.UtcNow.AddDays(-1), _t.Partner.Id);
            Assert.Null(api.ValidateUser(_t.Conn, _t.Partner, "sess", "Secret1"));
            Assert.Equal(9105, api.ErrorCode.Code);
        }

        [Fact]
        public void ANewPasswordOrPinMovesTheExpiryOnByTheTenantsDays()
        {
            _t.Enrol("renew", "Old1", OTPType.HOTP, "3132333435363738393031323334353637383930");
            var api = _t.Api();
            object Expiry() => _t.Conn.Scalar("SELECT [Password Expiration Date] FROM [PartnerUser] WHERE [Partner Id]=@p0 AND [Login Name]='renew'", _t.Partner.Id);
            // Sets the tenant's Password Expiration Days, then puts the user's expiry a day in the
            // past. Any later value therefore comes from the call under test.
            void Expire(object days)
            {
                _t.Conn.Execute("UPDATE [PartnerSettings] SET [Password Expiration Days]=@p0 WHERE [Partner Id]=@p1", days, _t.Partner.Id);
                _t.Conn.Execute("UPDATE [PartnerUser] SET [Password Expiration Date]=@p0 WHERE [Partner Id]=@p1 AND [Login Name]='renew'", DateTime.UtcNow.AddDays(-1), _t.Partner.Id);
            }

            Expire(30); // change_user_password
            // With 30 days, a new password must move the expiry to about 30 days from now. The
            // range from 29 to 31 days absorbs the time the call takes.
            Assert.True(api.ChangeUserPassword(_t.Conn, _t.Partner, "renew", null, null, null, null, "New1", false, AuthenticationDirectoryEnum.Local, true), api.ErrorMsg);
            Assert.NotNull(api.ValidateUser(_t.Conn, _t.Partner, "renew", "New1"));
            Assert.InRange((DateTime)Expiry(), DateTime.UtcNow.AddDays(29), DateTime.UtcNow.AddDays(31));

            Expire(null); // validate_otp_pin_mode sets the PIN through UpdateUser
            // The PIN is set by reading the user, changing LoginPassword and saving through
            // UpdateUser. With the days set to null the test expects the expiry to become null.
            var user = api.FindUser(_t.Conn, _t.Partner, "renew");
            user.LoginPassword = "4321";
            Assert.True(api.UpdateUser(_t.Conn, _t.Partner, user, false, null), api.ErrorMsg);
            Assert.NotNull(api.ValidateUser(_t.Conn, _t.Partner, "renew", "4321"));
            Assert.Null(Expiry());
        }

        [Fact]
        public void QrProvisioningRecordsTheProvisioningDateOnlyWhenAskedTo()
        {
            _t.Enrol("qr", "pw", OTPType.HOTP, "3132333435363738393031323334353637383930");
            var api = _t.Api();
            object Provisioned() => _t.Conn.Scalar("SELECT d.[Provision Date] FROM [Device] d JOIN [PartnerUser] u ON u.[Id]=d.[Assigned Partner User Id] WHERE u.[Partner Id]=@p0 AND u.[Login Name]='qr'", _t.Partner.Id);
            Assert.StartsWith("otpauth://hotp/", api.ProvisionGoogleDeviceQR(_t.Conn, _t.Partner, "qr", null, null, null, false, null, false, true));
            Assert.Null(Provisioned());
            Assert.StartsWith("otpauth://hotp/", api.ProvisionGoogleDeviceQR(_t.Conn, _t.Partner, "qr", null, null, null, false, null, true, true));
            Assert.IsType<DateTime>(Provisioned());
        }

        [Fact]
        public void CodesSentBySmsAndEmailReachTheGatewaysAndValidateOnce()
        {
            _t.Enrol("send", "pw", OTPType.TOTP, null);
            // Gives the tenant SMS gateway settings. The partner is read again below because
            // _t.Partner was loaded before this update.
            _t.Conn.Execute("UPDATE [Partner] SET [SMS Gateway User Name]='AC1', [SMS Gateway Password]='tok', [SMS Gateway Provider Specific2]='+15550001' WHERE [Id]=@p0", _t.Partner.Id);
            var partner = new Database.InterfacePartner().GetPartner(_t.Conn, _t.Partner.Id);
            var api = _t.Api();
            using (var http = new System.Net.WebClient())
            {
                Assert.True(api.SendOtp(_t.Conn, partner, "send", null, "+15550199", (short)DeliveryMethodEnum.DeliverySms, false, null, null), api.ErrorMsg);
                // the stand-in is shared by the test projects running beside this one: the last message to this number
                var sms = JArray.Parse(http.DownloadString("http://127.0.0.1:8090/sent")).Last(m => (string)m["To"] == "+15550199");
                // The first run of six digits in the message body is taken as the code.
                var code = System.Text.RegularExpressions.Regex.Match((string)sms["Body"], "[0-9]{6}").Value;
                Assert.True(api.ValidateOtp(_t.Conn, partner, "send", code, null), api.ErrorMsg);
                Assert.False(api.ValidateOtp(_t.Conn, partner, "send", code, null));
            }
            Assert.True(api.SendOtp(_t.Conn, partner, "send", null, null, (short)DeliveryMethodEnum.DeliveryEmail, false, "Code %1", null), api.ErrorMsg);
            // The emailed code is read back from the Device row. Its SendOTP Expiration Date is
            // moved a minute into the past, so validation must fail as SendOTPExpired.
            _t.Conn.Execute("UPDATE [Device] SET [SendOTP Expiration Date]=@p0 WHERE [Partner Id]=@p1", DateTime.UtcNow.AddMinutes(-1), _t.Partner.Id);
            var sent = Convert.ToString(_t.Conn.Scalar("SELECT [SendOTP] FROM [Device] WHERE [Partner Id]=@p0 AND [SendOTP] IS NOT NULL", _t.Partner.Id));
            Assert.False(api.ValidateOtp(_t.Conn, partner, "send", sent, null));
            Assert.Same(AuditResultCode.SendOTPExpired, api.ErrorCode);
        }

        [Fact]
        public void PushRequestIdPollsPendingThenApprovedOnceAndCancelledRequestsFail()
        {
            var tokenId = _t.Enrol("push", "pw", OTPType.TOTP, null);
            _t.Conn.Execute("UPDATE [Partner] SET [SMS Gateway User Name]='AC1', [SMS Gateway Password]='tok', [SMS Gateway Provider Specific2]='+15550001' WHERE [Id]=@p0", _t.Partner.Id);
            var partner = new Database.InterfacePartner().GetPartner(_t.Conn, _t.Partner.Id);
            var api = _t.Api();
            // Binds the token to device "phone-1" with push token "push-token-1". The out value
            // reports the user the device belongs to.
            Assert.NotNull(api.ProvisionDevice(_t.Conn, "push", "pw", tokenId, "phone-1", true, "push-token-1", null, 1, "Phone", "example.test", out var mobile));
            Assert.Equal("push", mobile.Username);

            // The request id comes back through the out parameter.
            Assert.True(api.SendPushMessage(_t.Conn, partner, "push", null, (short)NotificationTransportEnum.NotificationSMS, "App", "acct", "login", null, null, null, out var id), api.ErrorMsg);
            // Before the device answers, validating the id fails with code 9116.
            Assert.False(api.ValidateOtp(_t.Conn, partner, "push", id, null));
            Assert.Equal(9116, api.ErrorCode.Code);
            // Only the push token given at provisioning may answer the request; another token is
            // refused.
            Assert.False(api.ValidatePushMessageToken(_t.Conn, partner, id, "someone-else", true));
            Assert.True(api.ValidatePushMessageToken(_t.Conn, partner, id, "push-token-1", true), api.ErrorMsg);
            // After approval the id passes ValidateOtp once. IsUserPushAuthenticated on the same
            // id then returns false.
            Assert.True(api.ValidateOtp(_t.Conn, partner, "push", id, null), api.ErrorMsg);
            Assert.False(api.IsUserPushAuthenticated(_t.Conn, partner, "push", id));

            Assert.True(api.SendPushMessage(_t.Conn, partner, "push", null, (short)NotificationTransportEnum.NotificationSMS, "App", "acct", "login", null, null, null, out var id2), api.ErrorMsg);
            // Cancelling with the tenant's API credentials makes the request read as PushDeclined.
            Assert.True(api.CancelPushMessage(_t.Conn, _t.Login, _t.Password, "push", id2, false, false), api.ErrorMsg);
            Assert.False(api.IsUserPushAuthenticated(_t.Conn, partner, "push", id2));
            Assert.Same(AuditResultCode.PushDeclined, api.ErrorCode);
        }

        [Fact]
        public void ResyncKeepsADisabledTokenDisabled()
        {
            _t.Enrol("resync", "pw", OTPType.HOTP, "3132333435363738393031323334353637383930");
            // Sets every device of the tenant to Status 1. The resync must leave that value
            // unchanged.
            _t.Conn.Execute("UPDATE [Device] SET [Status]=1 WHERE [Partner Id]=@p0", _t.Partner.Id);
            var api = _t.Api();
            // RFC 4226 appendix D codes of counters 3 and 4
            Assert.True(api.ReSyncTokenDevice(_t.Conn, _t.Partner, "resync", "969429", "338314", null), api.ErrorMsg);
            Assert.Equal(1, Convert.ToInt32(_t.Conn.Scalar("SELECT [Status] FROM [Device] d JOIN [PartnerUser] u ON u.[Id]=d.[Assigned Partner User Id] WHERE u.[Partner Id]=@p0 AND u.[Login Name]='resync'", _t.Partner.Id)));
        }

        [Fact]
        public void ProvisioningATokenOfAnUnknownUserAnswersAnError()
        {
            var tokenId = _t.Enrol("gone", "pw", OTPType.TOTP, null);
            // Detaches the token from every user and partner, so ProvisionDevice finds no user.
            // The row is deleted here because its Partner Id is null, and Tenant.Dispose deletes
            // devices by Partner Id only.
            _t.Conn.Execute("UPDATE [Device] SET [Partner Id]=NULL, [Assigned Partner User Id]=-1 WHERE [Unique Identifier]=@p0", tokenId);
            var api = _t.Api();
            var device = api.ProvisionDevice(_t.Conn, "gone", "pw", tokenId, "phone-1", false, null, null, 0, null, null, out _);
            _t.Conn.Execute("DELETE FROM [Device] WHERE [Unique Identifier]=@p0", tokenId);
            Assert.Null(device);
            Assert.Same(AuditResultCode.PartnerUserNotFound, api.ErrorCode);
        }

        [Fact]
        public void DeletingOneOfTwoKeysByNameLeavesTheOther()
        {
            _t.Enrol("keys", "pw", OTPType.TOTP, null);
            var userId = new Database.InterfacePartnerUser().FindPartnerUserByLoginName(_t.Conn, _t.Partner.Id, "keys").Id;
            // a key whose public key is empty, and one named pk-two
            _t.Conn.Execute("INSERT INTO [DeviceFIDOApp] ([Partner Id],[Partner User Id],[AppIdECC256PublicCertB64],[State]) VALUES (@p0,@p1,'',-1),(@p0,@p1,'pk-two',-1)", _t.Partner.Id, userId);
            var api = _t.Api();
            // Deleting by PublicKey with an empty string must remove only the empty-key row and
            // leave pk-two.
            Assert.True(api.DeleteSecurityKey(_t.Conn, _t.Login, _t.Password, "keys", null, "", DeleteSecurityKeyIndicatorEnum.PublicKey), api.ErrorMsg);
            Assert.Equal("pk-two", _t.Conn.Scalar("SELECT [AppIdECC256PublicCertB64] FROM [DeviceFIDOApp] WHERE [Partner User Id]=@p0", userId));
        }

        private static string B64(byte[] data) => AuthServerApi.B64Url(data);

        /// <summary>
        /// ECDSA over SHA-256 with the given private key, returning the signature as the library
        /// encodes it.
        /// </summary>
        private static byte[] Sign(AsymmetricKeyParameter key, byte[] data)
        {
            var signer = SignerUtilities.GetSigner("SHA-256withECDSA");
            signer.Init(true, key);
            signer.BlockUpdate(data, 0, data.Length);
            return signer.GenerateSignature();
        }

        private static byte[] Sha(string text) => System.Security.Cryptography.SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(text));

        /// <summary>
        /// Joins byte arrays in argument order.
        /// </summary>
        private static byte[] Cat(params byte[][] parts) { var r = new System.Collections.Generic.List<byte>(); foreach (var p in parts) r.AddRange(p); return r.ToArray(); }

        [Fact]
        public void U2FKeyRegistersAndSignsWithRisingCounterAndValidSignature()
        {
            _t.Enrol("u2f", "pw", OTPType.TOTP, null);
            const string appId = "https://example.test";
            // Two P-256 key pairs: one signs the self-signed attestation certificate, the other is
            // the credential key the sign-ins use.
            var gen = GeneratorUtilities.GetKeyPairGenerator("EC");
            gen.Init(new ECKeyGenerationParameters(Org.BouncyCastle.Asn1.Sec.SecObjectIdentifiers.SecP256r1, new SecureRandom()));
            var attestation = gen.GenerateKeyPair();
            var userKey = gen.GenerateKeyPair();
            var certGen = new X509V3CertificateGenerator();
            certGen.SetSerialNumber(BigInteger.One);
            certGen.SetIssuerDN(new X509Name("CN=test"));
            certGen.SetSubjectDN(new X509Name("CN=test"));
            certGen.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            certGen.SetNotAfter(DateTime.UtcNow.AddDays(1));
            certGen.SetPublicKey(attestation.Public);
            var cert = certGen.Generate(new Asn1SignatureFactory("SHA256WITHECDSA", attestation.Private)).GetEncoded();
            // Uncompressed public point: 0x04 followed by X and Y, 65 bytes in all.
            var point = ((ECPublicKeyParameters)userKey.Public).Q.GetEncoded(false);
            var handle = new byte[] { 1, 2, 3, 4 };

            var api = _t.Api();
            var existing = new System.Collections.Generic.List<Database.TableDeviceFIDOApp>();
            var pending = api.EnrollAppU2FInit(_t.Conn, _t.Partner, "u2f", appId, ref existing);
            var client = Encoding.UTF8.GetBytes(new JObject { ["typ"] = "navigator.id.finishEnrollment", ["challenge"] = pending.ChallengeHashB64, ["origin"] = appId }.ToString());
            // The registration signature covers 0x00, SHA-256 of the app id, SHA-256 of the client
            // data, the key handle and the public point, in that order.
            var regSig = Sign(attestation.Private, Cat(new byte[] { 0 }, Sha(appId), System.Security.Cryptography.SHA256.Create().ComputeHash(client), handle, point));
            // Registration response: 0x05, public point, handle length byte, handle, certificate,
            // then signature.
            var registration = Cat(new byte[] { 5 }, point, new[] { (byte)handle.Length }, handle, cert, regSig);
            Assert.True(api.EnrollAppU2F(_t.Conn, _t.Partner, "u2f", appId, null, B64(registration), pending.SessionIdB64, B64(client), "U2F_V2"), api.ErrorMsg);

            bool SignIn(uint counter, bool tamper)
            {
                // Exactly one registered key must be offered a challenge; its session id and
                // challenge drive this sign-in.
                var key = Assert.Single(api.ValidateAppU2FInit(_t.Conn, _t.Partner, appId, "u2f"));
                var cd = Encoding.UTF8.GetBytes(new JObject { ["typ"] = "navigator.id.getAssertion", ["challenge"] = key.ChallengeHashB64, ["origin"] = appId }.ToString());
                // Flags byte 1, then the counter as four big-endian bytes; counter 5 gives 01 00
                // 00 00 05.
                var head = new byte[] { 1, (byte)(counter >> 24), (byte)(counter >> 16), (byte)(counter >> 8), (byte)counter };
                // Signs SHA-256 of the app id, then flags and counter, then SHA-256 of the client
                // data.
                var sig = Sign(userKey.Private, Cat(Sha(appId), head, System.Security.Cryptography.SHA256.Create().ComputeHash(cd)));
                // Changing the counter byte after signing leaves a signature that no longer
                // matches the data sent.
                if (tamper) head[4]++;
                return api.ValidateAppU2F(_t.Conn, _t.Partner, "u2f", key.SessionIdB64, B64(cd), B64(Cat(head, sig)));
            }

            // Counter 5 passes, and a repeat of 5 fails as U2FCounterInvalid. A tampered 9 fails
            // as U2FSignatureInvalid. Counter 6 then passes, so the rejected attempt did not move
            // the stored counter past 6.
            Assert.True(SignIn(5, false), api.ErrorMsg);
            Assert.False(SignIn(5, false));
            Assert.Same(AuditResultCode.U2FCounterInvalid, api.ErrorCode);
            Assert.False(SignIn(9, true));
            Assert.Same(AuditResultCode.U2FSignatureInvalid, api.ErrorCode);
            Assert.True(SignIn(6, false), api.ErrorMsg);
        }
    }
}

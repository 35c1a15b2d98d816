/*
 * Drives the AuthServerService.asmx web methods end to end over plain SOAP through the Soap
 * helpers. Enrol creates a user and device with EnrollUser, and PribeRioTests reuses it. One test
 * takes a counter-based token from enrolment through provisioning, activation, validation, replay
 * refusal and resynchronisation, computing every code itself with Hotp from the provisioned secret
 * key. The other checks the server clock, a server challenge for a user enrolled with otpType 3,
 * and a transaction that is created, approved and read back from the database.
 */
using System;
using Xunit;
using static VelraVio.Soap.Tests.Soap;

namespace VelraVio.Soap.Tests
{
    /// <summary>AuthServerService.asmx: its ten web methods.</summary>
    public class AsmxTests
    {
        const string Path = "AuthServer/AuthServerService.asmx";

        /// <summary>
        /// Uses the lower-case partner credential names from Creds(). The user's password is "Pw-"
        /// plus the login, which ProvisionDevice relies on. Ok() fails the test on a non-zero
        /// ErrorCode, and the DeviceId it returns is the handle ProvisionDevice needs.
        /// </summary>
        internal static string Enrol(string login, short otpType) => Asmx(Path, "EnrollUser", Creds().With(("firstName", "Ann"), ("lastName", "Lee"),
            ("loginName", login), ("loginPassword", "Pw-" + login), ("email", login + "@example.org"), ("cellPhone", "+15555550123"),
            ("deviceType", 1), ("otpType", otpType), ("otpLength", 6), ("otpWindow", 10), ("onlyAddDevice", false), ("notificationMethod", 1))).Ok().Field("DeviceId");

        [Fact]
        public void EnrolProvisionActivateValidateResync()
        {
            string login = NewLogin("asmx"), deviceId = Enrol(login, 0);
            Assert.False(string.IsNullOrEmpty(deviceId));
            // Signs in as the user itself, with its login and Pw- password rather than partner
            // credentials. It returns the hex secret key that every later Hotp call uses.
            var device = Asmx(Path, "ProvisionDevice", ("authServerPartnerUserLoginName", login), ("AuthServerPartnerUserPassword", "Pw-" + login),
                ("deviceID", deviceId), ("physicalDeviceId", "phone-1")).Ok();
            string key = device.Field("SecretKey");
            Assert.Equal("http://127.0.0.1:8080/AuthServer/", device.Field("Auth_Server_URL"));
            Assert.Contains("otpauth://hotp/", Asmx(Path, "ProvisionQRCode", Creds().With(("authServerPartnerUserLoginName", login), ("deviceName", "phone-1"))).Ok().Field("QRCodeURLCode"));

            (string, object)[] User(params (string, object)[] more) => Creds("Auth").With(("AuthServerPartnerUserLoginName", login)).With(more);
            // Activation takes two consecutive codes, counters 0 and 1, so validation continues at
            // counter 2.
            Asmx(Path, "ActivateDevice", User(("Otp1", Hotp(key, 0)), ("Otp2", Hotp(key, 1)))).Ok();
            Asmx(Path, "ValidateOTP", User(("AuthOTP", Hotp(key, 2)))).Ok();
            // The same counter-2 code sent a second time must come back with a non-zero code.
            Assert.NotEqual(0, Asmx(Path, "ValidateOTP", User(("AuthOTP", Hotp(key, 2)))).Code());
            // 50 is beyond the token's window of 10 until the resync moves the counter there
            Asmx(Path, "SynchronizeDevice", Creds().With(("authServerPartnerUserLoginName", login), ("otp1", Hotp(key, 50)), ("otp2", Hotp(key, 51)))).Ok();
            // After resynchronising on 50 and 51, the next counter, 52, is accepted.
            Asmx(Path, "ValidateOTP", User(("AuthOTP", Hotp(key, 52)))).Ok();
        }

        [Fact]
        public void ServerTimeChallengeAndTransaction()
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Server time is in Unix seconds. A minute either way allows for clock drift between
            // the test host and the site.
            Assert.InRange(long.Parse(Asmx(Path, "GetSystemTime").Ok().Field("ServerTime")), now - 60, now + 60);

            string login = NewLogin("asmxocra");
            Enrol(login, 3);
            Assert.Matches("^[0-9]{6}$", Asmx(Path, "CreateServerChallenge", Creds().With(("authServerPartnerUserLoginName", login))).Ok().Field("OCRAServerCode"));

            string reference = "ref-" + login;
            string code = Asmx(Path, "CreateUserTransaction", Creds().With(("loginName", login), ("transactionMessage", "Pay 10 EUR"),
                ("referenceCode", reference), ("sendSMS", false), ("sendEmail", false))).Ok().Field("TransactionApprovalCode");
            Assert.Matches("^[0-9]{6}$", code);
            Asmx(Path, "UpdateUserTransactionStatus", Creds().With(("loginName", login), ("approvalCode", code), ("referenceCode", reference),
                ("sendSMS", false), ("sendEmail", false), ("approve", true))).Ok();
            // Approved reads "Y" for the reference after approve true, found by the unique
            // reference built from the login.
            Assert.Equal("Y", Scalar("SELECT Approved FROM PartnerUserTransaction WHERE `Transaction Reference Code` = @r", ("@r", reference)));
        }
    }
}

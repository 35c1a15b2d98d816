/*
 * Exercises the PribeRio.svc WCF door through Soap.Wcf, with the IPribeRio contract fixed by Call
 * for every request. The first test takes a counter-based token through enrolment, provisioning,
 * validation before and after activation, resynchronisation and ValidateOTPPinMode. After that,
 * ValidateUser refuses the old password and accepts the PIN. The second test covers server time, a
 * server challenge for a user enrolled through the ASMX door, a rejected transaction, a push
 * request answered by ApprovePush, an OTP delivery and a password-recovery mail, checking the last
 * three in the database.
 */
using System;
using Xunit;
using static VelraVio.Soap.Tests.Soap;

namespace VelraVio.Soap.Tests
{
    /// <summary>PribeRio.svc (IPribeRio): its 16 operations.</summary>
    public class PribeRioTests
    {
        const string Path = "AuthServer/PribeRio.svc";

        static System.Xml.Linq.XElement Call(string op, params (string, object)[] args) => Wcf(Path, "IPribeRio", op, args);

        [Fact]
        public void EnrolledTokenIsActivatedValidatedResyncedAndSetsThePin()
        {
            string login = NewLogin("wcf"), pw = "Pw-" + login;
            // This door's EnrollUser takes capitalised parameter names and the capitalised
            // credentials from Creds("Auth").
            string deviceId = Call("EnrollUser", Creds("Auth").With(("FirstName", "Bo"), ("LastName", "Ek"), ("LoginName", login), ("LoginPassword", pw),
                ("Email", login + "@example.org"), ("CellPhone", "+15555550124"), ("DeviceType", 1), ("OTPType", 0), ("OTPLength", 6), ("OTPWindow", 10),
                ("OnlyAddDevice", false), ("NotificationMethod", 1))).Ok().Field("DeviceId");
            (string, object)[] User(params (string, object)[] more) => Creds("Auth").With(("AuthServerPartnerUserLoginName", login)).With(more);
            // Called with the user's own login and password only, and no partner credentials.
            string key = Call("ProvisionDevice", ("AuthServerPartnerUserLoginName", login), ("AuthServerPartnerUserPassword", pw),
                ("DeviceID", deviceId), ("PhysicalDeviceId", "phone-2")).Ok().Field("SecretKey");
            // this door enrols the token disabled: codes count only after activation
            Assert.NotEqual(0, Call("ValidateOTP", User(("AuthOTP", Hotp(key, 0)))).Code());
            // The counter-0 code refused above is accepted here as the first activation code.
            Call("ActivateDevice", User(("OTP1", Hotp(key, 0)), ("OTP2", Hotp(key, 1)))).Ok();
            Call("ValidateOTP", User(("AuthOTP", Hotp(key, 2)))).Ok();
            // Resynchronises on 50 and 51, so the PIN call below uses 52.
            Call("SynchronizeDevice", User(("OTP1", Hotp(key, 50)), ("OTP2", Hotp(key, 51)))).Ok();
            // Pushes the password expiry a day ahead so the sign-ins below are not stopped by an
            // expired password.
            PasswordNotExpired(login);
            // Sets the PIN Pin-2468 along with a valid code. The next two calls treat it as the
            // user's password.
            Call("ValidateOTPPinMode", User(("AuthOTP", Hotp(key, 52)), ("Pin", "Pin-2468"))).Ok();
            Assert.NotEqual(0, Call("ValidateUser", User(("AuthServerPartnerUserPassword", pw), ("noAuth", false))).Code());
            var user = Call("ValidateUser", User(("AuthServerPartnerUserPassword", "Pin-2468"), ("noAuth", false))).Ok();
            // Matches the OTPType 0 given at enrolment.
            Assert.Equal("0", user.Field("DeviceOTPType"));
            // Builds the partner credentials from Partner.Value instead of Creds, and names the
            // device by deviceID.
            Assert.Contains("otpauth://hotp/", Call("ProvisionQRCode", ("AuthServerPartnerLoginName", Partner.Value.Login), ("authServerPartnerLoginPassword", Partner.Value.Password),
                ("authServerPartnerUserLoginName", login), ("deviceID", deviceId),
                ("accountName", "Bo")).Ok().Field("QRCodeURLCode"));
        }

        [Fact]
        public void TimeChallengeTransactionsPushAndMessages()
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            Assert.InRange(long.Parse(Call("GetSystemTime").Ok().Field("ServerTime")), now - 60, now + 60);

            string login = NewLogin("wcfocra");
            // Enrols through the ASMX door with otpType 3, as AsmxTests does before its challenge.
            AsmxTests.Enrol(login, 3);
            (string, object)[] User(params (string, object)[] more) => Creds("Auth").With(("AuthServerPartnerUserLoginName", login)).With(more);
            // User() with no arguments carries only the partner credentials and the login.
            Assert.Matches("^[0-9]{6}$", Call("CreateServerChallenge", User()).Ok().Field("OCRAServerCode"));

            string reference = "ref-" + login;
            string code = Call("CreateUserTransaction", Creds().With(("loginName", login), ("transactionMessage", "Pay 20 EUR"), ("referenceCode", reference),
                ("sendSms", false), ("sendEmail", false))).Ok().Field("TransactionApprovalCode");
            Call("UpdateUserTransactionStatus", Creds("Auth").With(("LoginName", login), ("ApprovalCode", code), ("ReferenceCode", reference),
                ("SendSMS", false), ("SendEmail", false), ("Approve", false))).Ok();
            // Approve false leaves Approved as "N".
            Assert.Equal("N", Scalar("SELECT Approved FROM PartnerUserTransaction WHERE `Transaction Reference Code` = @r", ("@r", reference)));

            // AuthnUserReqId is the handle the polls below pass as authnReqId.
            string request = Call("SendPushMessage", Creds().With(("authServerPartnerUserLoginName", login), ("deliveryMethod", 0), ("appName", "VPN"),
                ("account", login), ("reason", "Login"), ("relyingParty", "vpn.example.org"))).Ok().Field("AuthnUserReqId");
            var poll = Creds().With(("authServerPartnerUserLoginName", login), ("authnReqId", request));
            // Until the request is answered, the poll returns 9116 rather than 0.
            Assert.Equal(9116, Call("IsUserPushAuthenticated", poll).Code());
            // Clears the user's Push Token, which the next poll accepts.
            ApprovePush(login);
            Call("IsUserPushAuthenticated", poll).Ok();

            // The server stores the code it delivers in the user's Device.SendOTP column, which
            // must be non-null afterwards.
            Call("SendOTP", User(("DeliveryMethod", 1))).Ok();
            Assert.NotNull(Scalar("SELECT d.SendOTP FROM Device d JOIN PartnerUser u ON u.Id = d.`Assigned Partner User Id` WHERE u.`Login Name` = @l", ("@l", login)));
            Call("SendPasswordRecoveryEmail", User()).Ok();
            // The recovery mail leaves a Password Recovery Token on the user.
            Assert.NotNull(Scalar("SELECT `Password Recovery Token` FROM PartnerUser WHERE `Login Name` = @l", ("@l", login)));
        }
    }
}

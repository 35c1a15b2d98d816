/*
 * Runs each AuthServerRestApi call against the live JSON door and checks both sides of the
 * exchange. Every test first calls Door.AddUser with its own login, which deletes and recreates
 * that user with the fixed password and one enabled HOTP token at counter 0, so reruns start from
 * the same rows. OTP values come from Door.Hotp at chosen counters, so the order of calls inside a
 * test matters: an accepted code moves the stored counter on. A failed call is judged by its
 * return value and by the ErrorCode or ErrorMsg the client keeps afterwards.
 */
using System;
using System.IO;
using System.Linq;
using QuariVo.Constants;
using Xunit;

namespace QuariVo.Tests
{
    /// <summary>
    /// Each AuthServerRestApi call the 010 pages make, sent to the running 008 JSON door: the door must
    /// read the request (operation, credentials, fields) and the client must read its reply.
    /// </summary>
    public class DoorTests
    {
        /// <summary>
        /// Application id passed to the FIDO key calls.
        /// </summary>
        private const string AppId = "http://127.0.0.1:8082";

        [Fact]
        public void SignIn_FindUser_ValidateUser_SessionToken()
        {
            // AddUser deletes any earlier devices of this login before inserting one, so the
            // Single below sees exactly the HOTP token.
            Door.AddUser("qv-signin");
            var api = Door.Api();
            var user = api.FindUser("qv-signin", true);
            Assert.Equal("qv-signin@localhost", user.Email);
            Assert.Equal("PSN-qv-signin", user.Devices.Single().PrintedSerialNumber);

            // A wrong password must return false and leave a nonzero ErrorCode on the client.
            Assert.False(api.ValidateUser("qv-signin", "wrong", out _, out _));
            Assert.NotEqual(0, api.ErrorCode);
            // ErrorMsg is the assertion message, so a refusal shows the door's reason.
            Assert.True(api.ValidateUser("qv-signin", Door.Password, out var sessionToken, out _), api.ErrorMsg);
            // The session token handed out by a successful sign-in must resolve back to the same
            // account.
            Assert.Equal("qv-signin", api.FindAccountByMobileSessionToken(sessionToken).Username);
        }

        [Fact]
        public void Otp_IsAcceptedOnce_PasswordChanges_AndPinResetsWithAnOtp()
        {
            Door.AddUser("qv-otp");
            var api = Door.Api();
            // Counter 0 is the value AddUser stores, so Hotp(0) is the expected code.
            Assert.True(api.ValidateOtp("qv-otp", Door.Hotp(0), null), api.ErrorMsg);
            // The same code is refused the second time, because its acceptance moved the counter
            // past 0.
            Assert.False(api.ValidateOtp("qv-otp", Door.Hotp(0), string.Empty));

            Assert.True(api.ChangeUserPassword("qv-otp", "135724", "", "", "", "", false, AuthenticationDirectory.None), api.ErrorMsg);
            Assert.True(api.ValidateUser("qv-otp", "135724", out _, out _), api.ErrorMsg);
            // Uses the next code, Hotp(1), and sets "246813", which the following sign-in then
            // accepts as the password.
            Assert.True(api.ValidateOtpPinMode("qv-otp", Door.Hotp(1), "246813", string.Empty), api.ErrorMsg);
            Assert.True(api.ValidateUser("qv-otp", "246813", out _, out _), api.ErrorMsg);
        }

        [Fact]
        public void Tokens_AddFindDisableQrCodeDelete()
        {
            Door.AddUser("qv-tokens");
            var api = Door.Api();
            Assert.True(api.AddOathToken("qv-tokens", (short)DeviceTypes.CIRRUS_MOBILE, (short)OTPTypes.EVENT_BASED_OTP, 30, 5, 0,
                DeviceUsage.AUTH, DevicePushAuthentication.phUseOtpOnly, NotificationTransport.HTTP_CALLBACK), api.ErrorMsg);
            // The new token is the one whose serial differs from the PSN-login serial AddUser gave
            // the HOTP token.
            var soft = api.FindUser("qv-tokens").Devices.Single(d => d.PrintedSerialNumber != "PSN-qv-tokens");
            Assert.Equal((short)DeviceTypes.CIRRUS_MOBILE, soft.DeviceType);

            // The lookup goes by token id alone, with an empty first argument, and must still name
            // the owner.
            var device = api.FindDeviceByTokenId(string.Empty, soft.TokenID);
            Assert.Equal("qv-tokens", device.Username);
            Assert.False(string.IsNullOrEmpty(api.GetDeviceQrCode("qv-tokens", soft.TokenID, "Tests", "", out _, true)), api.ErrorMsg);

            Assert.True(api.UpdateDeviceStatus("qv-tokens", soft.PrintedSerialNumber, false), api.ErrorMsg);
            // A disabled device is reported with Status 1.
            Assert.Equal(1, api.FindUser("qv-tokens").Devices.Single(d => d.PrintedSerialNumber == soft.PrintedSerialNumber).Status);
            Assert.True(api.UpdateDeviceStatus("qv-tokens", soft.PrintedSerialNumber, true), api.ErrorMsg);

            Assert.True(api.DeleteToken("qv-tokens", soft.PrintedSerialNumber), api.ErrorMsg);
            // Once the soft token is deleted, only the token from AddUser remains.
            Assert.Single(api.FindUser("qv-tokens").Devices);
        }

        [Fact]
        public void HardToken_ActivatesAndResyncsWithTwoOtps()
        {
            Door.AddUser("qv-hard");
            // Clears the provision date and resets the counter, so the activation below starts
            // from an unprovisioned token.
            Door.Sql("UPDATE `Device` SET `Provision Date`=NULL, `Next Counter`='0' WHERE `Printed Serial Number`='PSN-qv-hard';");
            var api = Door.Api();
            // Two consecutive codes, at counters 3 and 4, lie ahead of the stored 0 and within the
            // window of 30 given here.
            Assert.True(api.ActivateOtpDevice("qv-hard", Door.Hotp(3), Door.Hotp(4), 30, "PSN-qv-hard"), api.ErrorMsg);
            // Counters 20 and 21 are 15 past the last pair; AddUser stores a window size of 10,
            // and this call passes 60.
            Assert.True(api.SyncOtp("qv-hard", Door.Hotp(20), Door.Hotp(21), 60, "PSN-qv-hard"), api.ErrorMsg);
            // Hotp(22) directly follows the synchronised pair, so plain validation accepts it.
            Assert.True(api.ValidateOtp("qv-hard", Door.Hotp(22), "PSN-qv-hard"), api.ErrorMsg);
        }

        [Fact]
        public void Fido_AddU2FToken_KeysStaleKeysDeleteRename()
        {
            Door.AddUser("qv-fido");
            var api = Door.Api();
            Assert.True(api.AddU2FToken("qv-fido", (short)DeviceTypes.FIDO_U2F, NotificationTransport.HTTP_CALLBACK, OTPTypes.FIDO_U2F_2FA_TOKEN), api.ErrorMsg);
            Assert.Contains(api.FindUser("qv-fido").Devices, d => d.DeviceType == (short)DeviceTypes.FIDO_U2F);

            // No key has been registered, so the list is empty.
            Assert.Empty(api.GetKeys("qv-fido", string.Empty, AppId));
            // Either 0 or 9091 is accepted as the error code after an empty key list.
            Assert.True(api.ErrorCode == 0 || api.ErrorCode == 9091, api.ErrorMsg);
            Assert.True(api.DeleteStaleKeys("qv-fido"), api.ErrorMsg);
            Assert.False(api.DeleteKey("qv-fido", "no such key", AppId));
            // The refusal must not mention "missing", which would mean a required field of the
            // request went unread.
            Assert.DoesNotContain("missing", api.ErrorMsg);
            Assert.False(api.UpdateDeviceUserDefinedName("qv-fido", 999999, "My key"));
            Assert.DoesNotContain("missing", api.ErrorMsg);
        }

        [Fact]
        public void PushMessage_WithAText_ShowsThatTextOnThePhone()
        {
            Door.AddUser("qv-push");
            // Gives the user a push registration row, so SendPushMessage has a phone to send to.
            Door.Sql("INSERT INTO `MobilePushNotification` (`Partner Id`,`Push Type`,`Token`,`Partner User Id`) SELECT 1, 1, 'qv-push-phone', `Id` FROM `PartnerUser` WHERE `Login Name`='qv-push';");
            var api = Door.Api();

            Assert.True(api.SendPushMessage("qv-push", "Approve the transfer to Bob?"), api.ErrorMsg);

            // what the push relay stand-in (stubs/PushRelay) was sent for the phone
            var sent = new System.Net.WebClient().DownloadString("http://127.0.0.1:8091/sent");
            // The exact text handed to SendPushMessage must reach what the relay recorded.
            Assert.Contains("Approve the transfer to Bob?", sent);
        }

        [Fact]
        public void PushAndOtpRequests_AreTracedWithoutTheLoginKey()
        {
            Door.AddUser("qv-trace");
            var api = Door.Api();
            // With tracing on, the client writes each request to the trace log.
            api.TracingOn = true;
            // SPLog's daily "api" file under Trace\ beside QuariVo.dll; only what this test adds is read
            var folder = Path.GetDirectoryName(Uri.UnescapeDataString(new UriBuilder(typeof(AuthServerRestApi).Assembly.CodeBase).Path));
            var name = "api_" + DateTime.Now.ToString("yyyyMMdd") + ".log";
            Func<string> file = () => Directory.GetFiles(folder, name, SearchOption.AllDirectories).FirstOrDefault();
            // The current length, or 0 if the file does not exist yet, marks where this test's own
            // lines begin.
            var start = file() == null ? 0 : new FileInfo(file()).Length;

            api.SendPushMessage("qv-trace", "Sign in?");
            // The legacy call is traced under the same SendPushMessage name, hence the count of 2
            // below.
            api.SendPushMessageLegacy("qv-trace", SendPushMessageDeliveryMethods.Push, "", "qv-trace", "Tests", "Login", "Tests", out _);
            api.SendOtp("qv-trace", SendOtpDeliveryMethods.Email);

            string added;
            // FileShare.ReadWrite lets the log be read while the logger may still hold it open for
            // writing.
            using (var stream = new FileStream(file(), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Seek(start, SeekOrigin.Begin);
                added = new StreamReader(stream).ReadToEnd();
            }
            Assert.Equal(2, added.Split('\n').Count(line => line.Contains("SendPushMessage Request")));
            Assert.Contains("SendOtp Request", added);
            // The access login must be traced, but the access key must not.
            Assert.Contains(Door.Login, added);
            Assert.DoesNotContain(Door.Key, added);
        }
    }
}

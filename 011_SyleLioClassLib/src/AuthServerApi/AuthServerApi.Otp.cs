using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DalsaRo.Crypto;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Extensions;

namespace SyleLioClassLib
{
    /// <summary>One-time codes: HOTP/TOTP/OCRA validation, offline codes, server challenge, activation, resync.</summary>
    public partial class AuthServerApi
    {
        public const int TotpStepSeconds = 30;
        public const string OcraSuite = "OCRA-1:HOTP-SHA1-6:QN08";

        /// <summary>The token key in hex as stored ([Secret Key], protected per the tenant's key provider).</summary>
        protected string DeviceKeyHex(Connection conn, TableDevice device) =>
            new InterfacePartnerSettings().GetKeyProviderInfo(conn, device.PartnerId ?? 0).Reveal(device.SecretKey);

        /// <summary>The RFC 4226 code of a counter (RFC 6238 when the counter is a time step).</summary>
        public static string Code(string keyHex, long counter, int digits) =>
            OathAuthenticationApi.GenerateOtp("HmacSHA1", keyHex, counter.ToString("X16"), string.Empty, string.Empty, string.Empty,
                string.Empty, string.Empty, string.Empty, string.Empty, digits);

        public static long TimeStep(DateTime utc) => (long)(utc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds / TotpStepSeconds;

        /// <summary>
        /// Looks for the code in the token's window. HOTP: counters [Next Counter] ..
        /// +window; TOTP: time steps now ± window, never one at or before the last step accepted
        /// ([Next Counter] holds it), so a code is accepted once. Returns the matching
        /// counter/step, or -1.
        /// </summary>
        protected long MatchCode(Connection conn, TableDevice device, string otp)
        {
            var keyHex = DeviceKeyHex(conn, device);
            int digits = device.OTPLength > 0 ? device.OTPLength : 6;
            int window = device.OTPWindowSize.GetValueOrDefault(device.OTPType == (int)OTPType.TOTP ? (short)1 : (short)10);
            long.TryParse(device.NextCounter, out var next);
            if (device.OTPType == (int)OTPType.TOTP)
            {
                long now = TimeStep(DateTime.UtcNow) + device.TimeDrift.GetValueOrDefault();
                for (long step = now - window; step <= now + window; step++)
                {
                    if (step > next && Code(keyHex, step, digits) == otp)
                        return step;
                }
                return -1;
            }
            for (long counter = next; counter <= next + window; counter++)
            {
                if (Code(keyHex, counter, digits) == otp)
                    return counter;
            }
            return -1;
        }

        /// <summary>
        /// Validates a one-time code of one of the user's enabled tokens (or the token with the
        /// serial number given): token codes, the OCRA answer to the last server challenge, or a
        /// code sent by SMS/e-mail/voice still valid. Too many failures in a row lock the token.
        /// </summary>
        protected bool CheckOtp(Connection conn, TablePartner partner, string userLogin, string otp, string printedSerialNumber, out TableDevice matched, out TablePartnerUser user)
        {
            matched = null;
            user = null;
            if (otp.IsNullOrEmpty())
                return Fail(AuditResultCode.OTPInvalid, "One-time code missing");
            TableDevice[] devices;
            if (userLogin.IsNullOrEmpty())
            {
                var d = FindDevice(conn, partner.Id, printedSerialNumber);
                if (d?.AssignedPartnerUserId == null)
                    return Fail(AuditResultCode.DeviceInvalid, "Token not found: " + printedSerialNumber);
                user = new InterfacePartnerUser().GetPartnerUser(conn, d.AssignedPartnerUserId.Value);
                devices = new[] { d };
            }
            else
            {
                user = RequireUser(conn, partner, userLogin);
                if (user == null)
                    return false;
                devices = UserDevices(conn, user).Where(d => printedSerialNumber.IsNullOrEmpty() || d.PrintedSerialNumber == printedSerialNumber).ToArray();
            }
            if (user == null)
                return Fail(AuditResultCode.PartnerUserNotFound, "User not found");
            if (user.DisabledDate.HasValue)
                return Fail(AuditResultCode.InvalidPartnerUserLogin, "User is disabled");
            if (devices.Length == 0)
                return Fail(AuditResultCode.NoDevicesDefined, "The user has no token");
            var enabled = devices.Where(d => d.Status.GetValueOrDefault() == 0).ToArray();
            if (enabled.Length == 0)
                return Fail(AuditResultCode.DeviceDisabled, "The user's tokens are disabled");

            // the id of a push request the user answered (the caller polls with it as the code)
            if (!user.PushChallenge.IsNullOrEmpty() && user.PushChallenge == otp.Trim())
                return CheckPushRequest(conn, user, otp.Trim());

            int maxFailures = new InterfacePartnerSettings().FindPartnerSettingsByPartnerId(conn, partner.Id)?.MaxUserFailedLogins ?? 10;
            otp = otp.Trim();
            foreach (var device in enabled)
            {
                if (device.FailedOTPRequests.GetValueOrDefault() >= maxFailures && maxFailures > 0)
                    continue;
                // a code sent by SMS / e-mail / voice
                if (!device.SendOTP.IsNullOrEmpty() && device.SendOTP == otp)
                {
                    if (device.SendOTPExpirationDate.HasValue && device.SendOTPExpirationDate.Value < DateTime.UtcNow)
                        return Fail(AuditResultCode.SendOTPExpired, "The one-time code sent has expired");
                    conn.Execute("UPDATE [Device] SET [SendOTP]=NULL, [SendOTP Expiration Date]=NULL, [Last OTP Validation]=UTC_TIMESTAMP(), [Failed OTP Requests]=0 WHERE [Id]=@p0", device.Id);
                    matched = device;
                    return true;
                }
                if (device.SecretKey.IsNullOrEmpty())
                    continue;
                if (device.OTPType == (int)OTPType.OCRA)
                {
                    if (device.SecretKeyChallengeServer.IsNullOrEmpty())
                        continue;
                    if (Ocra(DeviceKeyHex(conn, device), device.SecretKeyChallengeServer) == otp)
                    {
                        conn.Execute("UPDATE [Device] SET [Secret Key Challenge Server]=NULL, [Last OTP Validation]=UTC_TIMESTAMP(), [Failed OTP Requests]=0 WHERE [Id]=@p0", device.Id);
                        matched = device;
                        return true;
                    }
                    continue;
                }
                long counter = MatchCode(conn, device, otp);
                if (counter >= 0)
                {
                    long next = device.OTPType == (int)OTPType.TOTP ? counter : counter + 1;
                    conn.Execute("UPDATE [Device] SET [Next Counter]=@p0, [Last OTP Validation]=UTC_TIMESTAMP(), [Failed OTP Requests]=0 WHERE [Id]=@p1", next.ToString(), device.Id);
                    device.NextCounter = next.ToString();
                    matched = device;
                    return true;
                }
            }
            foreach (var device in enabled)
                conn.Execute("UPDATE [Device] SET [Failed OTP Requests]=COALESCE([Failed OTP Requests],0)+1 WHERE [Id]=@p0", device.Id);
            if (enabled.All(d => maxFailures > 0 && d.FailedOTPRequests.GetValueOrDefault() + 1 >= maxFailures))
                return Fail(AuditResultCode.MaximumFailedOTPRequestsExceeded, "Too many failed one-time codes: the token is locked");
            return Fail(AuditResultCode.OTPInvalid, "Invalid one-time code");
        }

        public static string Ocra(string keyHex, string question) =>
            OathAuthenticationApi.GenerateOcraLocal(OcraSuite, keyHex, string.Empty,
                long.Parse(question, CultureInfo.InvariantCulture).ToString("X"), string.Empty, string.Empty, string.Empty);

        public bool ValidateOtp(Connection conn, TablePartner partner, string userLogin, string otp, string printedSerialNumber) =>
            ValidateOtpOfflineCodes(conn, partner, userLogin, otp, printedSerialNumber, 0);

        /// <summary>
        /// Validates a code; with offlineCodes > 0 also hands out that many next HOTP codes of the
        /// token (OfflineCodes, comma separated) for use without the server, moving the counter
        /// past them.
        /// </summary>
        public bool ValidateOtpOfflineCodes(Connection conn, TablePartner partner, string userLogin, string otp, string printedSerialNumber, short offlineCodes)
        {
            Ok();
            OfflineCodes = string.Empty;
            OcraServerCode = string.Empty;
            bool ok = CheckOtp(conn, partner, userLogin, otp, printedSerialNumber, out var device, out var user);
            if (ok && offlineCodes > 0 && device.OTPType == (int)OTPType.HOTP && !device.SecretKey.IsNullOrEmpty())
            {
                long.TryParse(device.NextCounter, out var next);
                var keyHex = DeviceKeyHex(conn, device);
                OfflineCodes = string.Join(",", Enumerable.Range(0, offlineCodes).Select(i => Code(keyHex, next + i, device.OTPLength > 0 ? device.OTPLength : 6)));
                conn.Execute("UPDATE [Device] SET [Next Counter]=@p0 WHERE [Id]=@p1", (next + offlineCodes).ToString(), device.Id);
            }
            return Audit(conn, AuditAction.OTPValidation, ok, partner, user, ok ? "One-time code valid" : "One-time code refused");
        }

        /// <summary>Starts an OCRA login: a random 8-digit question for the user's OCRA token (OcraServerCode).</summary>
        public bool CreateServerChallenge(Connection conn, TablePartner partner, string userLogin, string printedSerialNumber)
        {
            Ok();
            var user = RequireUser(conn, partner, userLogin);
            if (user == null)
                return Audit(conn, AuditAction.CreateServerChallenge, false, partner, null, "Server challenge");
            var device = UserDevices(conn, user).FirstOrDefault(d => d.OTPType == (int)OTPType.OCRA && (printedSerialNumber.IsNullOrEmpty() || d.PrintedSerialNumber == printedSerialNumber));
            if (device == null)
                return Audit(conn, AuditAction.CreateServerChallenge, Fail(AuditResultCode.OTPTypeInvalid, "The user has no OCRA token"), partner, user, "Server challenge");
            OcraServerCode = RandomDigits(8);
            conn.Execute("UPDATE [Device] SET [Secret Key Challenge Server]=@p0 WHERE [Id]=@p1", OcraServerCode, device.Id);
            return Audit(conn, AuditAction.CreateServerChallenge, true, partner, user, "Server challenge created");
        }

        /// <summary>Activates a token: two consecutive codes prove it; it is then marked validated and its counter set after them.</summary>
        public bool ActivateTokenDevice(Connection conn, TablePartner partner, string userLogin, string otp1, string otp2, string printedSerialNumber) =>
            TwoCodes(conn, partner, userLogin, otp1, otp2, printedSerialNumber, AuditAction.ActivateDevice, 20);

        /// <summary>Resynchronises a token that drifted: two consecutive codes within a wide window set its counter.</summary>
        public bool ReSyncTokenDevice(Connection conn, TablePartner partner, string userLogin, string otp1, string otp2, string printedSerialNumber) =>
            TwoCodes(conn, partner, userLogin, otp1, otp2, printedSerialNumber, AuditAction.ReSyncDevice, 1000);

        private bool TwoCodes(Connection conn, TablePartner partner, string userLogin, string otp1, string otp2, string printedSerialNumber, AuditAction action, int window)
        {
            Ok();
            TablePartnerUser user = null;
            TableDevice device = printedSerialNumber.IsNullOrEmpty() ? null : FindDevice(conn, partner.Id, printedSerialNumber);
            if (!userLogin.IsNullOrEmpty())
            {
                user = RequireUser(conn, partner, userLogin);
                if (user == null)
                    return Audit(conn, action, false, partner, null, action.Name);
                device = UserDevices(conn, user).FirstOrDefault(d => printedSerialNumber.IsNullOrEmpty() || d.PrintedSerialNumber == printedSerialNumber);
            }
            if (device == null || device.SecretKey.IsNullOrEmpty())
                return Audit(conn, action, Fail(AuditResultCode.NoDevicesDefined, "Token not found"), partner, user, action.Name);
            if (otp1.IsNullOrEmpty() || otp2.IsNullOrEmpty())
                return Audit(conn, action, Fail(AuditResultCode.OTPInvalid, "Two one-time codes are required"), partner, user, action.Name);
            var keyHex = DeviceKeyHex(conn, device);
            int digits = device.OTPLength > 0 ? device.OTPLength : 6;
            if (device.OTPType == (int)OTPType.TOTP)
            {
                long now = TimeStep(DateTime.UtcNow);
                for (long step = now - window; step <= now + window; step++)
                {
                    if (Code(keyHex, step, digits) == otp1 && Code(keyHex, step + 1, digits) == otp2)
                    {
                        conn.Execute("UPDATE [Device] SET [Next Counter]=@p0, [Time Drift]=@p1, [Last OTP Validation]=UTC_TIMESTAMP(), [Failed OTP Requests]=0, [Status]=0 WHERE [Id]=@p2",
                            (step + 1).ToString(), (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, step + 1 - now)), device.Id);
                        return Audit(conn, action, true, partner, user, action.Name + " " + device.PrintedSerialNumber);
                    }
                }
            }
            else
            {
                long.TryParse(device.NextCounter, out var next);
                for (long counter = next; counter <= next + window; counter++)
                {
                    if (Code(keyHex, counter, digits) == otp1 && Code(keyHex, counter + 1, digits) == otp2)
                    {
                        conn.Execute("UPDATE [Device] SET [Next Counter]=@p0, [Last OTP Validation]=UTC_TIMESTAMP(), [Failed OTP Requests]=0, [Status]=0 WHERE [Id]=@p1",
                            (counter + 2).ToString(), device.Id);
                        return Audit(conn, action, true, partner, user, action.Name + " " + device.PrintedSerialNumber);
                    }
                }
            }
            return Audit(conn, action, Fail(AuditResultCode.OTPInvalid, "The codes do not follow each other in the token's window"), partner, user, action.Name);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DalsaRo.Crypto;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Extensions;
using System.Text;
using System.Security.Cryptography;

namespace SyleLioClassLib
{
    /// <summary>
    /// One-time codes, computed as 003 does with the product's OathAuthenticationApi: HOTP
    /// ([Next Counter] = next counter, [OTP Window Size] = codes looked ahead), TOTP (time step
    /// [OTP Window Size] seconds from [Starting Counter], [Next Counter] = drift in steps, [Time
    /// Drift] = steps checked each way; each step accepted once, kept in [PartnerUserOTP]) and
    /// OCRA mutual challenge/response (QN10 over the codes of the token's two challenge keys).
    /// </summary>
    public partial class AuthServerApi
    {
        /// <summary>A portal administrator checks a token's code: a token given to no user may be checked too.</summary>
        public bool AdminCheckOtp { get; set; }

        /// <summary>A portal administrator asks (resync with one code, temporary codes).</summary>
        public bool AdminAuthRequest { get; set; }

        /// <summary>When above 0, the codes a resync of a counter token looks ahead.</summary>
        public short EventWindowOverrideUnits { get; set; }

        /// <summary>When above 0, the time steps a resync of a time token looks each way.</summary>
        public short TimeWindowOverrideUnits { get; set; }

        public static long Epoch(DateTime utc)
        {
            return (long)(utc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        private static long ToLong(string value)
        {
            return long.TryParse(value, out long v) ? v : 0;
        }

        private static byte[] HexBytes(string hex)
        {
            return Org.BouncyCastle.Utilities.Encoders.Hex.Decode(hex);
        }

        protected static bool IsTotp(TableDevice d)
        {
            return d.OTPType == (int)OTPType.TOTP || d.OTPType == (int)OTPType.TOTPPin;
        }

        protected static bool IsOcra(TableDevice d)
        {
            return d.OTPType == (int)OTPType.OCRA || d.OTPType == (int)OTPType.OCRAPin;
        }

        protected static int Digits(TableDevice d)
        {
            return d.OTPLength > 0 ? d.OTPLength : 6;
        }

        protected static long TimeCounter(TableDevice d)
        {
            return (Epoch(DateTime.UtcNow) - ToLong(d.StartingCounter)) / Math.Max((short)1, d.OTPWindowSize.GetValueOrDefault(30));
        }

        protected KeyManagement Km(Connection conn, TableDevice d)
        {
            return new InterfacePartnerSettings().GetKeyProviderInfo(conn, d.PartnerId ?? 0).KeyManagement();
        }

        /// <summary>The code of a token at a counter (HOTP) or time step (TOTP; with PIN for TOTPPin).</summary>
        protected string TokenCode(KeyManagement km, TableDevice d, long counter)
        {
            return d.OTPType == (int)OTPType.TOTPPin
                ? OathAuthenticationApi.Hotp(km, HexBytes(d.SecretKey), counter, d.PIN ?? string.Empty, false, Digits(d))
                : OathAuthenticationApi.Hotp(km, HexBytes(d.SecretKey), counter, false, Digits(d), OathAuthenticationApi.OTPShaEnum.Sha1);
        }

        /// <summary>OCRA of the token: server = true gives the code the server shows, else the code the user types.</summary>
        protected string OcraCode(KeyManagement km, TableDevice d, long timeCounter, bool server)
        {
            string clientCode = OathAuthenticationApi.Hotp(km, HexBytes(d.SecretKeyChallengeClient), timeCounter, false, 10, OathAuthenticationApi.OTPShaEnum.Sha1);
            string serverCode = OathAuthenticationApi.Hotp(km, HexBytes(d.SecretKeyChallengeServer), timeCounter, false, 10, OathAuthenticationApi.OTPShaEnum.Sha1);
            string password = string.Empty;
            if (!server && d.OTPType == (int)OTPType.OCRAPin && d.PIN != null)
            {
                using (SHA1 sha1 = System.Security.Cryptography.SHA1.Create())
                {
                    password = Org.BouncyCastle.Utilities.Encoders.Hex.ToHexString(sha1.ComputeHash(Encoding.ASCII.GetBytes(d.PIN)));
                }
            }
            return OathAuthenticationApi.GenerateOcra(km, "OCRA-1:HOTP-SHA1-" + Digits(d) + ":QN10", d.SecretKey, string.Empty,
                server ? clientCode + serverCode : serverCode + clientCode, password, string.Empty, string.Empty);
        }

        /// <summary>
        /// Looks for the code in the token's window and, when found, moves the token on so the
        /// code can't be used again. Returns false when the code is not the token's.
        /// </summary>
        protected bool MatchAndUse(Connection conn, TableDevice d, TablePartnerUser user, string otp)
        {
            KeyManagement km = Km(conn, d);
            if (IsOcra(d))
            {
                if (d.SecretKeyChallengeClient.IsNullOrEmpty() || d.SecretKeyChallengeServer.IsNullOrEmpty())
                {
                    return false;
                }

                long now = TimeCounter(d);
                for (long step = now - 1; step <= now + 1; step++)
                {
                    if (OcraCode(km, d, step, false) == otp && !StepUsed(conn, d, step))
                    {
                        return Use(conn, d, user, otp, step, d.NextCounter);
                    }
                }
                return false;
            }
            if (IsTotp(d))
            {
                long current = TimeCounter(d);
                long drift = ToLong(d.NextCounter);
                int window = Math.Max(1, (int)d.TimeDrift.GetValueOrDefault(5));
                for (long step = current + drift - window; step <= current + drift + window; step++)
                {
                    if (TokenCode(km, d, step) == otp)
                    {
                        return !StepUsed(conn, d, step) && Use(conn, d, user, otp, step, (step - current).ToString());
                    }
                }
                return false;
            }
            long next = ToLong(d.NextCounter);
            int ahead = Math.Max(1, (int)d.OTPWindowSize.GetValueOrDefault(10));
            for (long counter = next; counter < next + ahead; counter++)
            {
                if (TokenCode(km, d, counter) == otp)
                {
                    return Use(conn, d, user, otp, counter, (counter + 1).ToString());
                }
            }
            return false;
        }

        /// <summary>A time step already used with this token by the user it is assigned to.</summary>
        private static bool StepUsed(Connection conn, TableDevice d, long step)
        {
            return Convert.ToInt32(conn.Scalar("SELECT COUNT(*) FROM [PartnerUserOTP] WHERE [Printed Serial Number]=@p0 AND [Counter]=@p1 AND [Partner User Id]=@p2",
                d.PrintedSerialNumber, step.ToString(), d.AssignedPartnerUserId)) > 0;
        }

        private static bool Use(Connection conn, TableDevice d, TablePartnerUser user, string otp, long counter, string nextCounter)
        {
            // a token given to no user (an administrator's check) keeps no record of used codes
            if (user != null)
            {
                conn.Execute("INSERT INTO [PartnerUserOTP] ([Partner User Id],[OTP],[Used Date],[Counter],[Printed Serial Number]) VALUES (@p0,@p1,NOW(),@p2,@p3)",
                user.Id, otp, counter.ToString(), d.PrintedSerialNumber);
            }

            conn.Execute("UPDATE [Device] SET [Next Counter]=@p0, [Last OTP Validation]=NOW(), [Failed OTP Requests]=0 WHERE [Id]=@p1", nextCounter, d.Id);
            d.NextCounter = nextCounter;
            return true;
        }

        /// <summary>
        /// Validates a one-time code of one of the user's enabled tokens (or the token with the
        /// serial number given): token codes, a code sent by SMS/e-mail/voice still valid, or the
        /// id of a push request (see CheckPushRequest). Failures count against every enabled token;
        /// a token with [Max User Failed Logins] failures in a row is locked until re-enabled.
        /// </summary>
        protected bool CheckOtp(Connection conn, TablePartner partner, string userLogin, string otp, string printedSerialNumber, out TableDevice matched, out TablePartnerUser user)
        {
            matched = null;
            user = null;
            if (otp.IsNullOrEmpty())
            {
                return Fail(AuditResultCode.OTPInvalid, "One-time code missing");
            }

            TableDevice[] devices;
            if (userLogin.IsNullOrEmpty())
            {
                TableDevice d = FindDevice(conn, partner.Id, printedSerialNumber);
                if (d == null || (d.AssignedPartnerUserId == null && !AdminCheckOtp))
                {
                    return Fail(AuditResultCode.DeviceInvalid, "Token not found: " + printedSerialNumber);
                }

                if (d.AssignedPartnerUserId != null)
                {
                    user = new InterfacePartnerUser().GetPartnerUser(conn, d.AssignedPartnerUserId.Value);
                }

                devices = new[] { d };
            }
            else
            {
                user = RequireUser(conn, partner, userLogin);
                if (user == null)
                {
                    return false;
                }

                devices = UserDevices(conn, user).Where(d => printedSerialNumber.IsNullOrEmpty() || d.PrintedSerialNumber == printedSerialNumber).ToArray();
            }
            if (user == null && !(AdminCheckOtp && devices.Length == 1 && devices[0].AssignedPartnerUserId == null))
            {
                return Fail(AuditResultCode.PartnerUserNotFound, "User not found");
            }

            if (user != null && user.DisabledDate.HasValue)
            {
                return Fail(AuditResultCode.InvalidPartnerUserLogin, "User is disabled");
            }

            otp = otp.Trim();
            // the id of a push request the user answered (the caller polls with it as the code)
            if (user != null && !user.PushChallenge.IsNullOrEmpty() && user.PushChallenge == otp)
            {
                return CheckPushRequest(conn, user, otp);
            }

            if (devices.Length == 0)
            {
                return Fail(AuditResultCode.NoDevicesDefined, "The user has no token");
            }

            TableDevice[] enabled = devices.Where(d => d.Status.GetValueOrDefault() == 0).ToArray();
            if (enabled.Length == 0)
            {
                return Fail(AuditResultCode.DeviceDisabled, "The user's tokens are disabled");
            }

            int maxFailures = new InterfacePartnerSettings().FindPartnerSettingsByPartnerId(conn, partner.Id)?.MaxUserFailedLogins ?? 10;
            bool Locked(TableDevice d)
            {
                return maxFailures > 0 && d.FailedOTPRequests.GetValueOrDefault() >= maxFailures;
            }

            foreach (TableDevice device in enabled.Where(d => !Locked(d)))
            {
                // a temporary code an administrator issued (CreateTemporaryOtp): good once, until it expires
                if (!device.TempOTP.IsNullOrEmpty() && device.TempOTP == otp)
                {
                    conn.Execute("UPDATE [Device] SET [TempOTP]=NULL, [TempOTP Expiration Date]=NULL WHERE [Id]=@p0", device.Id);
                    if (device.TempOTPExpirationDate.HasValue && device.TempOTPExpirationDate.Value < DateTime.Now)
                    {
                        return Fail(AuditResultCode.SendOTPExpired, "The temporary code has expired");
                    }

                    conn.Execute("UPDATE [Device] SET [Last OTP Validation]=NOW(), [Failed OTP Requests]=0 WHERE [Id]=@p0", device.Id);
                    matched = device;
                    return true;
                }
                // a code sent by SMS / e-mail / voice
                if (!device.SendOTP.IsNullOrEmpty() && device.SendOTP == otp)
                {
                    if (device.SendOTPExpirationDate.HasValue && device.SendOTPExpirationDate.Value < DateTime.Now)
                    {
                        return Fail(AuditResultCode.SendOTPExpired, "The one-time code sent has expired");
                    }

                    conn.Execute("UPDATE [Device] SET [SendOTP]=NULL, [SendOTP Expiration Date]=NULL, [Last OTP Validation]=NOW(), [Failed OTP Requests]=0 WHERE [Id]=@p0", device.Id);
                    matched = device;
                    return true;
                }
                if (!device.SecretKey.IsNullOrEmpty() && MatchAndUse(conn, device, user, otp))
                {
                    matched = device;
                    return true;
                }
            }
            foreach (TableDevice device in enabled)
            {
                conn.Execute("UPDATE [Device] SET [Failed OTP Requests]=COALESCE([Failed OTP Requests],0)+1 WHERE [Id]=@p0", device.Id);
            }

            if (enabled.All(d => maxFailures > 0 && d.FailedOTPRequests.GetValueOrDefault() + 1 >= maxFailures))
            {
                return Fail(AuditResultCode.MaximumFailedOTPRequestsExceeded, "Too many failed one-time codes: the token is locked");
            }

            return Fail(AuditResultCode.OTPInvalid, "Invalid one-time code");
        }

        public bool ValidateOtp(Connection conn, TablePartner partner, string userLogin, string otp, string printedSerialNumber = null)
        {
            return ValidateOtpOfflineCodes(conn, partner, userLogin, otp, printedSerialNumber, 0);
        }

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
            bool ok = CheckOtp(conn, partner, userLogin, otp, printedSerialNumber, out TableDevice device, out TablePartnerUser user);
            if (ok && offlineCodes > 0 && device?.OTPType == (int)OTPType.HOTP && !device.SecretKey.IsNullOrEmpty())
            {
                long next = ToLong(device.NextCounter);
                KeyManagement km = Km(conn, device);
                OfflineCodes = string.Join(",", Enumerable.Range(0, offlineCodes).Select(i => TokenCode(km, device, next + i)));
                conn.Execute("UPDATE [Device] SET [Next Counter]=@p0 WHERE [Id]=@p1", (next + offlineCodes).ToString(), device.Id);
            }
            return Audit(conn, AuditAction.OTPValidation, ok, partner, user, ok ? "One-time code valid" : "One-time code refused");
        }

        /// <summary>
        /// OCRA mutual authentication: the code the server shows the user (OcraServerCode) so the
        /// user's OCRA token can check the server before the user answers with its own code.
        /// </summary>
        public bool CreateServerChallenge(Connection conn, TablePartner partner, string userLogin, string printedSerialNumber)
        {
            Ok();
            TablePartnerUser user = RequireUser(conn, partner, userLogin);
            if (user == null)
            {
                return Audit(conn, AuditAction.CreateServerChallenge, false, partner, null, "Server challenge");
            }

            TableDevice device = UserDevices(conn, user).FirstOrDefault(d => IsOcra(d) && d.Status.GetValueOrDefault() == 0 && (printedSerialNumber.IsNullOrEmpty() || d.PrintedSerialNumber == printedSerialNumber));
            if (device == null || device.SecretKeyChallengeServer.IsNullOrEmpty() || device.SecretKeyChallengeClient.IsNullOrEmpty())
            {
                return Audit(conn, AuditAction.CreateServerChallenge, Fail(AuditResultCode.OTPTypeInvalid, "The user has no OCRA token"), partner, user, "Server challenge");
            }

            OcraServerCode = OcraCode(Km(conn, device), device, TimeCounter(device), true);
            return Audit(conn, AuditAction.CreateServerChallenge, true, partner, user, "Server challenge created");
        }

        /// <summary>Activates a token: two consecutive codes prove it; it is then marked validated and its counter set after them.</summary>
        public bool ActivateTokenDevice(Connection conn, TablePartner partner, string userLogin, string otp1, string otp2, string printedSerialNumber)
        {
            return TwoCodes(conn, partner, userLogin, otp1, otp2, printedSerialNumber, AuditAction.ActivateDevice, 20);
        }

        /// <summary>Resynchronises a token that drifted: two consecutive codes within a wide window set its counter (its status is kept).</summary>
        public bool ReSyncTokenDevice(Connection conn, TablePartner partner, string userLogin, string otp1, string otp2, string printedSerialNumber)
        {
            return TwoCodes(conn, partner, userLogin, otp1, otp2, printedSerialNumber, AuditAction.ReSyncDevice, 1000);
        }

        private bool TwoCodes(Connection conn, TablePartner partner, string userLogin, string otp1, string otp2, string printedSerialNumber, AuditAction action, int window)
        {
            Ok();
            TablePartnerUser user = null;
            TableDevice device = printedSerialNumber.IsNullOrEmpty() ? null : FindDevice(conn, partner.Id, printedSerialNumber);
            if (!userLogin.IsNullOrEmpty())
            {
                user = RequireUser(conn, partner, userLogin);
                if (user == null)
                {
                    return Audit(conn, action, false, partner, null, action.Name);
                }

                device = UserDevices(conn, user).FirstOrDefault(d => !IsOcra(d) && (printedSerialNumber.IsNullOrEmpty() || d.PrintedSerialNumber == printedSerialNumber));
            }
            if (device == null || device.SecretKey.IsNullOrEmpty())
            {
                return Audit(conn, action, Fail(AuditResultCode.NoDevicesDefined, "Token not found"), partner, user, action.Name);
            }
            // an administrator may resync with one code; without one, two codes that follow each other are needed
            bool oneCode = AdminAuthRequest && otp2.IsNullOrEmpty();
            if (otp1.IsNullOrEmpty() || (otp2.IsNullOrEmpty() && !oneCode))
            {
                return Audit(conn, action, Fail(AuditResultCode.OTPInvalid, "Two one-time codes are required"), partner, user, action.Name);
            }
            // the window the administrator gave
            if (IsTotp(device) && TimeWindowOverrideUnits > 0)
            {
                window = TimeWindowOverrideUnits;
            }
            else if (!IsTotp(device) && EventWindowOverrideUnits > 0)
            {
                window = EventWindowOverrideUnits;
            }

            KeyManagement km = Km(conn, device);
            long from = IsTotp(device) ? TimeCounter(device) - window : ToLong(device.NextCounter);
            long to = IsTotp(device) ? TimeCounter(device) + window : from + window;
            for (long c = from; c <= to; c++)
            {
                if (TokenCode(km, device, c) == otp1.Trim() && (oneCode || TokenCode(km, device, c + 1) == otp2.Trim()))
                {
                    string next = oneCode ? (IsTotp(device) ? (c - TimeCounter(device)).ToString() : (c + 1).ToString())
                        : IsTotp(device) ? (c + 1 - TimeCounter(device)).ToString() : (c + 2).ToString();
                    conn.Execute("UPDATE [Device] SET [Next Counter]=@p0, [Last OTP Validation]=NOW(), [Failed OTP Requests]=0" + (action == AuditAction.ActivateDevice ? ", [Status]=0" : string.Empty) + " WHERE [Id]=@p1", next, device.Id);
                    return Audit(conn, action, true, partner, user, action.Name + " " + device.PrintedSerialNumber);
                }
            }
            return Audit(conn, action, Fail(AuditResultCode.OTPInvalid, "The codes do not follow each other in the token's window"), partner, user, action.Name);
        }
    
        /// <summary>
        /// A temporary code for the tenant's token (an administrator's, for a user without the
        /// token at hand): digits of the token's code length, good once until expirationDate
        /// (server time). Null when the token is not found.
        /// </summary>
        public string CreateTemporaryOtp(Connection conn, int partnerId, int adminPartnerUserId, string printedSerialNumber, DateTime expirationDate,
            int lifetimeSeconds)
        {
            Ok();
            TablePartner partner = new InterfacePartner().GetPartner(conn, partnerId);
            // the tenant's token
            TableDevice device = FindDevice(conn, partnerId, printedSerialNumber);
            if (device == null)
            {
                Audit(conn, AuditAction.OTPValidation, Fail(AuditResultCode.DeviceInvalid, "Token not found: " + printedSerialNumber), partner, null,
                    "Temporary code");
                return null;
            }
            // the code, kept on the token until it is used or expires
            string otp = RandomDigits(Digits(device));
            conn.Execute("UPDATE [Device] SET [TempOTP]=@p0, [TempOTP Expiration Date]=@p1 WHERE [Id]=@p2", otp, expirationDate, device.Id);
            TablePartnerUser admin = new InterfacePartnerUser().GetPartnerUser(conn, adminPartnerUserId);
            Audit(conn, AuditAction.OTPValidation, true, partner, admin,
                "Temporary code for " + device.PrintedSerialNumber + " valid " + lifetimeSeconds + " s");
            return otp;
        }
    }
}

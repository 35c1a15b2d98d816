using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using DalsaRo.Crypto;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Extensions;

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

        /// <summary>Seconds since 1970-01-01 UTC of a UTC time.</summary>
        public static long Epoch(DateTime utc)
        {
            return (long)(utc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        /// <summary>The number a counter column holds (0 when it holds none).</summary>
        private static long ToLong(string value)
        {
            long number;
            if (long.TryParse(value, out number))
            {
                return number;
            }
            return 0;
        }

        private static byte[] HexBytes(string hex)
        {
            return Org.BouncyCastle.Utilities.Encoders.Hex.Decode(hex);
        }

        protected static bool IsTotp(TableDevice device)
        {
            return device.OTPType == (int)OTPType.TOTP || device.OTPType == (int)OTPType.TOTPPin;
        }

        protected static bool IsOcra(TableDevice device)
        {
            return device.OTPType == (int)OTPType.OCRA || device.OTPType == (int)OTPType.OCRAPin;
        }

        /// <summary>The token's code length (6 when it has none).</summary>
        protected static int Digits(TableDevice device)
        {
            if (device.OTPLength > 0)
            {
                return device.OTPLength;
            }
            return 6;
        }

        /// <summary>The token's current time step, counted from its [Starting Counter].</summary>
        protected static long TimeCounter(TableDevice device)
        {
            return (Epoch(DateTime.UtcNow) - ToLong(device.StartingCounter)) / Math.Max((short)1, device.OTPWindowSize.GetValueOrDefault(30));
        }

        /// <summary>The key management of the tenant the token belongs to (its keys are stored by it).</summary>
        protected KeyManagement GetDeviceKeyManagement(Connection conn, TableDevice device)
        {
            return new InterfacePartnerSettings().GetKeyProviderInfo(conn, device.PartnerId ?? 0).KeyManagement();
        }

        /// <summary>The code of a token at a counter (HOTP) or time step (TOTP; with PIN for TOTPPin).</summary>
        protected string TokenCode(KeyManagement keyManagement, TableDevice device, long counter)
        {
            // a TOTP with PIN token hashes its PIN in
            if (device.OTPType == (int)OTPType.TOTPPin)
            {
                return OathAuthenticationApi.Hotp(keyManagement, HexBytes(device.SecretKey), counter, device.PIN ?? string.Empty, false, Digits(device));
            }
            return OathAuthenticationApi.Hotp(keyManagement, HexBytes(device.SecretKey), counter, false, Digits(device), OathAuthenticationApi.OTPShaEnum.Sha1);
        }

        /// <summary>OCRA of the token: server = true gives the code the server shows, else the code the user types.</summary>
        protected string OcraCode(KeyManagement keyManagement, TableDevice device, long timeCounter, bool server)
        {
            // the codes of the token's two challenge keys at this time step
            string clientCode = OathAuthenticationApi.Hotp(keyManagement, HexBytes(device.SecretKeyChallengeClient), timeCounter, false, 10, OathAuthenticationApi.OTPShaEnum.Sha1);
            string serverCode = OathAuthenticationApi.Hotp(keyManagement, HexBytes(device.SecretKeyChallengeServer), timeCounter, false, 10, OathAuthenticationApi.OTPShaEnum.Sha1);

            // the user's answer of an OCRA with PIN token takes the SHA-1 of the PIN
            string password = string.Empty;
            if (!server && device.OTPType == (int)OTPType.OCRAPin && device.PIN != null)
            {
                using (SHA1 sha1 = SHA1.Create())
                {
                    password = Org.BouncyCastle.Utilities.Encoders.Hex.ToHexString(sha1.ComputeHash(Encoding.ASCII.GetBytes(device.PIN)));
                }
            }

            // the server's code puts the client's challenge first, the user's the server's
            string question;
            if (server)
            {
                question = clientCode + serverCode;
            }
            else
            {
                question = serverCode + clientCode;
            }
            return OathAuthenticationApi.GenerateOcra(keyManagement, "OCRA-1:HOTP-SHA1-" + Digits(device) + ":QN10", device.SecretKey, string.Empty,
                question, password, string.Empty, string.Empty);
        }

        /// <summary>
        /// Looks for the code in the token's window and, when found, moves the token on so the
        /// code can't be used again. Returns false when the code is not the token's.
        /// </summary>
        protected bool MatchAndUse(Connection conn, TableDevice device, TablePartnerUser user, string otp)
        {
            KeyManagement keyManagement = GetDeviceKeyManagement(conn, device);

            // OCRA: the user's answer at the current time step or one beside it
            if (IsOcra(device))
            {
                if (device.SecretKeyChallengeClient.IsNullOrEmpty() || device.SecretKeyChallengeServer.IsNullOrEmpty())
                {
                    return false;
                }

                long now = TimeCounter(device);
                for (long step = now - 1; step <= now + 1; step++)
                {
                    if (OcraCode(keyManagement, device, step, false) == otp && !IsTimeStepUsed(conn, device, step))
                    {
                        return RecordCodeUsed(conn, device, user, otp, step, device.NextCounter);
                    }
                }
                return false;
            }

            // TOTP: the steps around the current one moved by the token's drift, each step taken once
            if (IsTotp(device))
            {
                long current = TimeCounter(device);
                long drift = ToLong(device.NextCounter);
                int window = Math.Max(1, (int)device.TimeDrift.GetValueOrDefault(5));
                for (long step = current + drift - window; step <= current + drift + window; step++)
                {
                    if (TokenCode(keyManagement, device, step) == otp)
                    {
                        return !IsTimeStepUsed(conn, device, step) && RecordCodeUsed(conn, device, user, otp, step, (step - current).ToString());
                    }
                }
                return false;
            }

            // HOTP: the codes ahead of the next counter
            long next = ToLong(device.NextCounter);
            int ahead = Math.Max(1, (int)device.OTPWindowSize.GetValueOrDefault(10));
            for (long counter = next; counter < next + ahead; counter++)
            {
                if (TokenCode(keyManagement, device, counter) == otp)
                {
                    return RecordCodeUsed(conn, device, user, otp, counter, (counter + 1).ToString());
                }
            }
            return false;
        }

        /// <summary>A time step already used with this token by the user it is assigned to.</summary>
        private static bool IsTimeStepUsed(Connection conn, TableDevice device, long step)
        {
            return Convert.ToInt32(conn.Scalar("SELECT COUNT(*) FROM [PartnerUserOTP] WHERE [Printed Serial Number]=@p0 AND [Counter]=@p1 AND [Partner User Id]=@p2",
                device.PrintedSerialNumber, step.ToString(), device.AssignedPartnerUserId)) > 0;
        }

        /// <summary>Records the code as used and moves the token's counter on to nextCounter.</summary>
        private static bool RecordCodeUsed(Connection conn, TableDevice device, TablePartnerUser user, string otp, long counter, string nextCounter)
        {
            // a token given to no user (an administrator's check) keeps no record of used codes
            if (user != null)
            {
                conn.Execute("INSERT INTO [PartnerUserOTP] ([Partner User Id],[OTP],[Used Date],[Counter],[Printed Serial Number]) VALUES (@p0,@p1,NOW(),@p2,@p3)",
                    user.Id, otp, counter.ToString(), device.PrintedSerialNumber);
            }

            // the token's next counter (HOTP) or drift (TOTP); a good code clears its failures
            conn.Execute("UPDATE [Device] SET [Next Counter]=@p0, [Last OTP Validation]=NOW(), [Failed OTP Requests]=0 WHERE [Id]=@p1", nextCounter, device.Id);
            device.NextCounter = nextCounter;
            return true;
        }

        /// <summary>A token locked by maxFailures failed codes in a row (0: never locked).</summary>
        private static bool IsLockedByFailures(TableDevice device, int maxFailures)
        {
            return maxFailures > 0 && device.FailedOTPRequests.GetValueOrDefault() >= maxFailures;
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

            // the token named by its serial number, or the user's tokens
            TableDevice[] devices;
            if (userLogin.IsNullOrEmpty())
            {
                TableDevice namedDevice = FindDevice(conn, partner.Id, printedSerialNumber);
                if (namedDevice == null || (namedDevice.AssignedPartnerUserId == null && !AdminCheckOtp))
                {
                    return Fail(AuditResultCode.DeviceInvalid, "Token not found: " + printedSerialNumber);
                }

                if (namedDevice.AssignedPartnerUserId != null)
                {
                    user = new InterfacePartnerUser().GetPartnerUser(conn, namedDevice.AssignedPartnerUserId.Value);
                }

                devices = new TableDevice[] { namedDevice };
            }
            else
            {
                user = RequireUser(conn, partner, userLogin);
                if (user == null)
                {
                    return false;
                }

                devices = UserDevices(conn, user).Where(device => printedSerialNumber.IsNullOrEmpty() || device.PrintedSerialNumber == printedSerialNumber).ToArray();
            }

            // a user is needed, unless an administrator checks a token given to no user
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

            // only enabled tokens take codes
            TableDevice[] enabled = devices.Where(device => device.Status.GetValueOrDefault() == 0).ToArray();
            if (enabled.Length == 0)
            {
                return Fail(AuditResultCode.DeviceDisabled, "The user's tokens are disabled");
            }

            // each enabled token not locked by failures is tried in turn
            int maxFailures = new InterfacePartnerSettings().FindPartnerSettingsByPartnerId(conn, partner.Id)?.MaxUserFailedLogins ?? 10;
            foreach (TableDevice device in enabled.Where(candidate => !IsLockedByFailures(candidate, maxFailures)))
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
                // a code of the token itself
                if (!device.SecretKey.IsNullOrEmpty() && MatchAndUse(conn, device, user, otp))
                {
                    matched = device;
                    return true;
                }
            }

            // no token took the code: each enabled token counts a failure
            foreach (TableDevice device in enabled)
            {
                conn.Execute("UPDATE [Device] SET [Failed OTP Requests]=COALESCE([Failed OTP Requests],0)+1 WHERE [Id]=@p0", device.Id);
            }

            if (enabled.All(device => maxFailures > 0 && device.FailedOTPRequests.GetValueOrDefault() + 1 >= maxFailures))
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
            ClearError();
            OfflineCodes = string.Empty;
            OcraServerCode = string.Empty;

            // the code itself
            TableDevice device;
            TablePartnerUser user;
            bool valid = CheckOtp(conn, partner, userLogin, otp, printedSerialNumber, out device, out user);

            // the next codes of an HOTP token, handed out and skipped by its counter
            if (valid && offlineCodes > 0 && device?.OTPType == (int)OTPType.HOTP && !device.SecretKey.IsNullOrEmpty())
            {
                long next = ToLong(device.NextCounter);
                KeyManagement keyManagement = GetDeviceKeyManagement(conn, device);
                OfflineCodes = string.Join(",", Enumerable.Range(0, offlineCodes).Select(index => TokenCode(keyManagement, device, next + index)));
                conn.Execute("UPDATE [Device] SET [Next Counter]=@p0 WHERE [Id]=@p1", (next + offlineCodes).ToString(), device.Id);
            }
            return Audit(conn, AuditAction.OTPValidation, valid, partner, user, valid ? "One-time code valid" : "One-time code refused");
        }

        /// <summary>
        /// OCRA mutual authentication: the code the server shows the user (OcraServerCode) so the
        /// user's OCRA token can check the server before the user answers with its own code.
        /// </summary>
        public bool CreateServerChallenge(Connection conn, TablePartner partner, string userLogin, string printedSerialNumber)
        {
            ClearError();
            TablePartnerUser user = RequireUser(conn, partner, userLogin);
            if (user == null)
            {
                return Audit(conn, AuditAction.CreateServerChallenge, false, partner, null, "Server challenge");
            }

            // the user's enabled OCRA token (the one named, when a serial number is given)
            TableDevice device = UserDevices(conn, user).FirstOrDefault(candidate => IsOcra(candidate) && candidate.Status.GetValueOrDefault() == 0
                && (printedSerialNumber.IsNullOrEmpty() || candidate.PrintedSerialNumber == printedSerialNumber));
            if (device == null || device.SecretKeyChallengeServer.IsNullOrEmpty() || device.SecretKeyChallengeClient.IsNullOrEmpty())
            {
                return Audit(conn, AuditAction.CreateServerChallenge, Fail(AuditResultCode.OTPTypeInvalid, "The user has no OCRA token"), partner, user, "Server challenge");
            }

            // the server's code at the current time step
            OcraServerCode = OcraCode(GetDeviceKeyManagement(conn, device), device, TimeCounter(device), true);
            return Audit(conn, AuditAction.CreateServerChallenge, true, partner, user, "Server challenge created");
        }

        /// <summary>Activates a token: two consecutive codes prove it; it is then marked validated and its counter set after them.</summary>
        public bool ActivateTokenDevice(Connection conn, TablePartner partner, string userLogin, string otp1, string otp2, string printedSerialNumber)
        {
            return ValidateConsecutiveCodes(conn, partner, userLogin, otp1, otp2, printedSerialNumber, AuditAction.ActivateDevice, 20);
        }

        /// <summary>Resynchronises a token that drifted: two consecutive codes within a wide window set its counter (its status is kept).</summary>
        public bool ReSyncTokenDevice(Connection conn, TablePartner partner, string userLogin, string otp1, string otp2, string printedSerialNumber)
        {
            return ValidateConsecutiveCodes(conn, partner, userLogin, otp1, otp2, printedSerialNumber, AuditAction.ReSyncDevice, 1000);
        }

        /// <summary>
        /// Finds two consecutive codes of the token in the window and sets its counter after them
        /// (activation also enables it); an administrator may give one code only.
        /// </summary>
        private bool ValidateConsecutiveCodes(Connection conn, TablePartner partner, string userLogin, string otp1, string otp2, string printedSerialNumber,
            AuditAction action, int window)
        {
            ClearError();
            // the token named by its serial number, or the user's first one that is not OCRA
            TablePartnerUser user = null;
            TableDevice device = null;
            if (!printedSerialNumber.IsNullOrEmpty())
            {
                device = FindDevice(conn, partner.Id, printedSerialNumber);
            }
            if (!userLogin.IsNullOrEmpty())
            {
                user = RequireUser(conn, partner, userLogin);
                if (user == null)
                {
                    return Audit(conn, action, false, partner, null, action.Name);
                }

                device = UserDevices(conn, user).FirstOrDefault(candidate => !IsOcra(candidate)
                    && (printedSerialNumber.IsNullOrEmpty() || candidate.PrintedSerialNumber == printedSerialNumber));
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

            // the counters (HOTP) or time steps (TOTP) to look at
            KeyManagement keyManagement = GetDeviceKeyManagement(conn, device);
            long from;
            long to;
            if (IsTotp(device))
            {
                from = TimeCounter(device) - window;
                to = TimeCounter(device) + window;
            }
            else
            {
                from = ToLong(device.NextCounter);
                to = from + window;
            }
            for (long counter = from; counter <= to; counter++)
            {
                if (TokenCode(keyManagement, device, counter) == otp1.Trim() && (oneCode || TokenCode(keyManagement, device, counter + 1) == otp2.Trim()))
                {
                    // the counter after the last code given (HOTP), or the drift it shows (TOTP)
                    long lastCounter = oneCode ? counter : counter + 1;
                    string next;
                    if (IsTotp(device))
                    {
                        next = (lastCounter - TimeCounter(device)).ToString();
                    }
                    else
                    {
                        next = (lastCounter + 1).ToString();
                    }

                    // only activation enables the token; a resync keeps its status
                    string statusColumn = string.Empty;
                    if (action == AuditAction.ActivateDevice)
                    {
                        statusColumn = ", [Status]=0";
                    }
                    conn.Execute("UPDATE [Device] SET [Next Counter]=@p0, [Last OTP Validation]=NOW(), [Failed OTP Requests]=0" + statusColumn + " WHERE [Id]=@p1", next, device.Id);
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
            ClearError();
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

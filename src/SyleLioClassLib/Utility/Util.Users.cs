using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using SyleLioClassLib.Configuration;
using SyleLioClassLib.Database;

namespace SyleLioClassLib
{
    // The helpers of the portal's user pages: new passwords and PINs, the PIN rules, a user's time zone.
    public static partial class Util
    {
        private const string UpperCaseLetters = "ABCDEFGHJKLMNPQRSTUVWXYZ";

        private const string LowerCaseLetters = "abcdefghijkmnopqrstuvwxyz";

        private const string Digits = "23456789";

        private const string Symbols = "!#$%*+-=?@_";

        /// <summary>
        /// A random password of length characters with upper and lower case letters and digits
        /// (and symbols when withSymbols), each kind at least once.
        /// </summary>
        public static string GenerateStrongPassword(int length, bool withSymbols)
        {
            // the kinds of character the password must hold
            string[] kinds = withSymbols
                ? new string[] { UpperCaseLetters, LowerCaseLetters, Digits, Symbols }
                : new string[] { UpperCaseLetters, LowerCaseLetters, Digits };
            string all = string.Concat(kinds);

            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                // one character of each kind, the rest from all of them
                char[] password = new char[Math.Max(length, kinds.Length)];
                for (int i = 0; i < password.Length; i++)
                {
                    string pool = i < kinds.Length ? kinds[i] : all;
                    password[i] = pool[RandomIndex(random, pool.Length)];
                }

                // shuffle so the kinds are not always in front
                for (int i = password.Length - 1; i > 0; i--)
                {
                    int j = RandomIndex(random, i + 1);
                    char swap = password[i];
                    password[i] = password[j];
                    password[j] = swap;
                }
                return new string(password);
            }
        }

        /// <summary>A random PIN of length digits.</summary>
        public static string GenerateStrongNumericPassword(int length)
        {
            StringBuilder pin = new StringBuilder();
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                // one random digit at a time
                for (int i = 0; i < length; i++)
                {
                    pin.Append((char)('0' + RandomIndex(random, 10)));
                }
            }
            return pin.ToString();
        }

        /// <summary>A new random identifier (32 hex digits), e.g. a user's mobile SSO activation code.</summary>
        public static string GenerateUniqueIdentifier()
        {
            return Guid.NewGuid().ToString("N").ToUpperInvariant();
        }

        /// <summary>The length of a user's PIN (appSetting Server.VpnResetPinLength, 6 when not set).</summary>
        public static int GetVpnResetPinLength()
        {
            return SyleLioConfiguration.GetConfigParameterInt("Server.VpnResetPinLength", 6);
        }

        /// <summary>Whether a PIN may hold letters as well as digits (appSetting Server.VpnResetPinAllowAlpha).</summary>
        public static bool GetVpnResetPinAllowAlpha()
        {
            return SyleLioConfiguration.GetConfigParameterBool("Server.VpnResetPinAllowAlpha", false);
        }

        /// <summary>A PIN is GetVpnResetPinLength() digits (or letters and digits when GetVpnResetPinAllowAlpha()).</summary>
        public static bool IsPinOk(string pin)
        {
            // the length comes first, then the kind of each character
            if (string.IsNullOrEmpty(pin) || pin.Length != GetVpnResetPinLength())
            {
                return false;
            }
            if (GetVpnResetPinAllowAlpha())
            {
                return pin.All(char.IsLetterOrDigit);
            }
            return pin.All(char.IsDigit);
        }

        /// <summary>The tenant's time zone ([PartnerSettings].[TimeZone]), else the server's.</summary>
        public static string GetPartnerTimeZone(Connection conn, int partnerId)
        {
            // the tenant's setting when it has one
            TablePartnerSettings settings = new InterfacePartnerSettings().FindPartnerSettingsByPartnerId(conn, partnerId);
            if (settings != null && !string.IsNullOrEmpty(settings.TimeZone))
            {
                return settings.TimeZone;
            }
            return TimeZoneInfo.Local.Id;
        }

        /// <summary>How many time steps a new TOTP token may drift (appSetting Server.DefaultTotpTokenDriftUnits, 2 when not set).</summary>
        public static int GetDefaultTotpTokenDriftUnits()
        {
            return SyleLioConfiguration.GetConfigParameterInt("Server.DefaultTotpTokenDriftUnits", 2);
        }

        /// <summary>A uniform random number from 0 to count - 1.</summary>
        private static int RandomIndex(RandomNumberGenerator random, int count)
        {
            byte[] bytes = new byte[4];
            uint limit = uint.MaxValue - (uint.MaxValue % (uint)count);
            uint value;
            // draw again above the last whole multiple of count, so no value is favoured
            do
            {
                random.GetBytes(bytes);
                value = BitConverter.ToUInt32(bytes, 0);
            }
            while (value >= limit);
            return (int)(value % (uint)count);
        }
    }
}

using System;
using System.Text;
using System.Web;
using SyleLioClassLib.Enums;

namespace SyleLioClassLib.Extensions
{
    public static partial class StringExtensions
    {
        public static bool IsNullOrEmpty(this string value)
        {
            return string.IsNullOrEmpty(value);
        }

        public static bool IsNotNullOrEmpty(this string value)
        {
            return !string.IsNullOrEmpty(value);
        }

        public static short ToInt16(this string value)
        {
            return Convert.ToInt16(value?.Trim());
        }

        public static int ToInt32(this string value)
        {
            return Convert.ToInt32(value?.Trim());
        }

        public static long ToInt64(this string value)
        {
            return Convert.ToInt64(value?.Trim());
        }

        /// <summary>Like ToInt32, but empty or non-numeric text gives 0.</summary>
        public static int ConvertIdToInt32(this string value)
        {
            int id;
            if (int.TryParse(value?.Trim(), out id))
            {
                return id;
            }
            return 0;
        }

        /// <summary>The bytes of a hex string; null when it is not hex.</summary>
        public static byte[] ToByte(this string hex)
        {
            if (hex == null || hex.Length % 2 != 0)
            {
                return null;
            }

            // two hex digits a byte
            byte[] bytes = new byte[hex.Length / 2];
            for (int index = 0; index < bytes.Length; index++)
            {
                if (!byte.TryParse(hex.Substring(index * 2, 2), System.Globalization.NumberStyles.HexNumber, null, out bytes[index]))
                {
                    return null;
                }
            }
            return bytes;
        }

        /// <summary>Upper-case hex of the bytes (null for null).</summary>
        public static string ToHex(this byte[] bytes)
        {
            if (bytes == null)
            {
                return null;
            }
            return BitConverter.ToString(bytes).Replace("-", "");
        }

        public static string UrlEncode(this string value)
        {
            return HttpUtility.UrlEncode(value);
        }

        public static string HtmlEncode(this string value)
        {
            return HttpUtility.HtmlEncode(value);
        }

        /// <summary>Base64url of the text's UTF-8 bytes, without padding (null for null).</summary>
        public static string ToUrlBase64(this string value)
        {
            if (value == null)
            {
                return null;
            }
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>The text of a base64url value; null when it isn't one.</summary>
        public static string FromUrlBase64(this string value)
        {
            if (value == null)
            {
                return null;
            }

            try
            {
                // back to base64, padded to whole blocks
                string base64 = value.Replace('-', '+').Replace('_', '/');
                base64 = base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');
                return Encoding.UTF8.GetString(Convert.FromBase64String(base64));
            }
            catch (FormatException)
            {
                return null;
            }
        }

        /// <summary>"sms", "email", "voice"/"call", "push" or the number of a NotificationTransportEnum; SMS otherwise.</summary>
        public static NotificationTransportEnum ToNotificationTransport(this string value)
        {
            switch ((value ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "email":
                case "1":
                    return NotificationTransportEnum.NotificationEmail;
                case "voice":
                case "call":
                case "2":
                    return NotificationTransportEnum.VoiceCall;
                case "push":
                case "3":
                    return NotificationTransportEnum.NotificationPush;
                default:
                    return NotificationTransportEnum.NotificationSMS;
            }
        }

        /// <summary>
        /// The value made safe inside a single-quoted script string: backslashes, quotes, tabs and
        /// returns escaped, line feeds turned into blanks.
        /// </summary>
        public static string FormatDataForJScript(this string value)
        {
            return value.Replace("\\", "\\\\").Replace("\n", " ").Replace("\t", "\\t").Replace("\r", "\\r").Replace("'", "\\'");
        }

        /// <summary>At least 8 characters with a digit, a lower case and an upper case letter (the product's password rule).</summary>
        public static bool IsPasswordStrong(this string value)
        {
            return value != null && System.Text.RegularExpressions.Regex.IsMatch(value, "^.*(?=.{8,})(?=.*\\d)(?=.*[a-z])(?=.*[A-Z]).*$");
        }

        /// <summary>True when the value is a whole number (an int).</summary>
        public static bool IsStringAnInt(this string value)
        {
            int number;
            return int.TryParse(value, out number);
        }
    }
}

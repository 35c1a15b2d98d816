/*
 * String helpers used across the site: lenient number parsing that falls back to a caller default
 * instead of throwing, escaping for JavaScript string literals, password and PIN checks, masking,
 * and splitting of logins.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace BellaFen.Extensions {
    public static class StringExtensions {
        /// <summary>
        /// Returns -1 for null, empty, non-numeric or out-of-int-range input; conversion errors are
        /// swallowed.
        /// </summary>
        public static int ConvertIdToInt32(this string value) {
            var intid = -1;
            if (value.IsNullOrEmpty()) {
                return intid;
            }

            try {
                intid = Convert.ToInt32(value);
            } catch {
            }

            return intid;
        }

        public static string FormatDataForJScript(this string value) {
            // Backslashes are doubled first so the escapes added afterwards are not doubled again.
            // Newlines become spaces, tabs and carriage returns become \t and \r, and ' becomes \'
            // for single-quoted literals.
            return value.Replace("\\", "\\\\").Replace("\n", " ").Replace("\t", "\\t").Replace("\r", "\\r")
                .Replace("'", "\\'");
        }

        public static string HtmlEncode(this string value) {
            return HttpUtility.HtmlEncode(value);
        }

        public static bool IsNullOrEmpty(this string value) {
            return string.IsNullOrEmpty(value);
        }

        /// <summary>
        /// Requires 8 or more characters with at least one digit, one lowercase and one uppercase
        /// ASCII letter; value must not be null, as Regex.IsMatch throws on null.
        /// </summary>
        public static bool IsPasswordStrong(this string value) {
            var regex = new Regex("^.*(?=.{8,})(?=.*\\d)(?=.*[a-z])(?=.*[A-Z]).*$");
            return regex.IsMatch(value);
        }

        public static bool IsPinGood(this string value) {
            var pinLength = SyleLioConfiguration.GetVpnResetPinLength();
            if (value.IsNullOrEmpty()) {
                return false;
            }

            // The length must equal the configured PIN length exactly, and char.IsNumber accepts
            // any Unicode numeric character, not only 0-9.
            return value.Length == pinLength && value.All(char.IsNumber);
        }

        public static string MaskField(this string value, int charToShow, char maskChar) {
            if (value.IsNullOrEmpty()) {
                return null;
            }

            var retVal = new StringBuilder(value.Length);
            // charToShow is reused as the count of leading characters to mask: "12345678" with 4
            // shown masks 4 and gives "****5678". Showing the whole length or more returns the
            // input unchanged.
            charToShow = value.Length - charToShow;
            if (charToShow <= 0) {
                return value;
            }

            for (var index = 0; index < value.Length; index++) {
                retVal.Append(index < charToShow ? maskChar : value[index]);
            }

            return retVal.ToString();
        }

        public static void SplitDomain(this string value, out string domain, out string username) {
            var data = value.Split('@');
            if (data.Length == 2) {
                domain = data[1];
                username = data[0];
            } else {
                data = value.Split('\\');
                if (data.Length == 2) {
                    domain = data[0];
                    username = data[1];
                } else {
                    domain = string.Empty;
                    username = value;
                }
            }
        }

        /// <summary>
        /// Falls back to defaultVal for null, empty or non-numeric text and for values outside the
        /// short range, e.g. "40000".
        /// </summary>
        public static short ToInt16(this string value, short defaultVal) {
            var intid = defaultVal;
            if (value == null) {
                return intid;
            }

            if (value.IsNullOrEmpty()) {
                return intid;
            }

            try {
                intid = Convert.ToInt16(value);
            } catch {
            }

            return intid;
        }

        public static int ToInt32(this string value, int defaultSize) {
            var intid = defaultSize;
            if (value.IsNullOrEmpty()) {
                return intid;
            }

            try {
                intid = Convert.ToInt32(value);
            } catch {
            }

            return intid;
        }
    }
}

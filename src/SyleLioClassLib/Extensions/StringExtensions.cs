using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace SyleLioClassLib.Extensions
{
    public static partial class StringExtensions
    {
        /// <summary>
        /// Keeps the first start characters and replaces the rest with maskChar, e.g.
        /// ("secret", 2, '*') gives "se****"; start 0 masks the whole value. Null or empty input is
        /// returned as it is.
        /// </summary>
        public static string Mask(this string value, int start = 0, char maskChar = '*')
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            // the first start characters as they are, the rest masked
            StringBuilder masked = new StringBuilder(value.Length);
            for (int index = 0; index < value.Length; index++)
            {
                if (index < start)
                {
                    masked.Append(value[index]);
                }
                else
                {
                    masked.Append(maskChar);
                }
            }

            return masked.ToString();
        }

        /// <summary>The text encoded for a URL (a file name in a header value or link), as UrlEncode does.</summary>
        public static string HtmlUrlEncode(this string value)
        {
            return UrlEncode(value);
        }

        /// <summary>The text as the inside of a JavaScript string literal (quotes, backslashes and line breaks escaped).</summary>
        public static string JavaScriptStringEncode(this string value)
        {
            return HttpUtility.JavaScriptStringEncode(value);
        }

        /// <summary>
        /// Whether a filter text may go into an SQL statement: no statement separator, comment or
        /// statement keyword (drop, delete, insert, update, exec, union ...) that would change
        /// what the statement does.
        /// </summary>
        public static bool IsValidSqlString(this string value)
        {
            if (value == null)
            {
                return true;
            }
            if (value.Contains(";") || value.Contains("--") || value.Contains("/*") || value.Contains("*/"))
            {
                return false;
            }
            return !Regex.IsMatch(value, @"\b(drop|delete|insert|update|exec|execute|truncate|alter|create|union|shutdown|grant|revoke)\b|xp_", RegexOptions.IgnoreCase);
        }

        /// <summary>The text without the characters that have no place in an address or name: control characters, quotes, angle brackets and white space at the ends.</summary>
        public static string StripInvalidChars(this string value)
        {
            if (value == null)
            {
                return null;
            }
            // keep every character but these
            StringBuilder kept = new StringBuilder(value.Length);
            foreach (char character in value)
            {
                if (!char.IsControl(character) && character != '"' && character != '\'' && character != '<' && character != '>')
                {
                    kept.Append(character);
                }
            }
            return kept.ToString().Trim();
        }
    }
}

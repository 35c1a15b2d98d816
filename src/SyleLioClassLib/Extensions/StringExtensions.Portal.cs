using System.Text.RegularExpressions;
using System.Web;

namespace SyleLioClassLib.Extensions
{
    // The portal's user pages: e-mail addresses and HTML text.
    public static partial class StringExtensions
    {
        /// <summary>The text with HTML character references decoded (null stays empty).</summary>
        public static string HtmlDecode(this string value)
        {
            return HttpUtility.HtmlDecode(value ?? string.Empty);
        }

        /// <summary>An address of the form name@domain.tld, without spaces.</summary>
        public static bool IsEmailValid(this string value)
        {
            return value != null && Regex.IsMatch(value, "^[^@\\s]+@[^@\\s]+\\.[^@\\s]+$");
        }
    }
}

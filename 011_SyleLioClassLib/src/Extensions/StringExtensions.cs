using System.Text;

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

            StringBuilder retVal = new StringBuilder(value.Length);
            for (int index = 0; index < value.Length; index++)
            {
                retVal.Append(index < start ? value[index] : maskChar);
            }

            return retVal.ToString();
        }
    }
}

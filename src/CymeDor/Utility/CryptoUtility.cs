using System.Security.Cryptography;

namespace CymeDor.Utility
{
    public static partial class CryptoUtility
    {
        /// <summary>
        /// A random decimal one-time code of the given length (leading zeros kept).
        /// </summary>
        public static string GenerateOtp(int length)
        {
            var digits = new char[length];
            for (var i = 0; i < length; i++)
            {
                digits[i] = (char)('0' + RandomNumberGenerator.GetInt32(10));
            }
            return new string(digits);
        }
    }
}

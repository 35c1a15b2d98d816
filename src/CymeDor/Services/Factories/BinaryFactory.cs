using System.Security.Cryptography;
using System.Text;

namespace CymeDor.Services.Factories
{
    internal static class BinaryFactory
    {
        /// <summary>
        /// Generated random bytes
        /// </summary>
        /// <param name="length">length of the key to generate</param>
        /// <returns></returns>
        public static byte[] GenerateBytes(int length)
        {
            // The caller picks the length; a negative value throws when the array is created, and
            // zero returns an empty array.
            byte[] bytes = new byte[length];
            using (RandomNumberGenerator generator = RandomNumberGenerator.Create())
            {
                // Fills the buffer from the cryptographic generator, so the bytes can serve as key
                // material.
                generator.GetBytes(bytes);
            }
            return bytes;
        }
    }
}

using System.Security.Cryptography;

namespace CymeDor.Utility
{
    /// <summary>
    /// Hashes data with the digest that a FIDO registry signature algorithm id (ALG_SIGN_*) names.
    /// </summary>
    public static class HashUtility
    {
        /// <summary>ALG_SIGN_SECP256R1_ECDSA_SHA256_RAW: any id hashing with SHA-256.</summary>
        public const ushort HashAlgorithmSHA_256 = 0x0001;
        public const ushort HashAlgorithmSHA_384 = 0x000D;
        public const ushort HashAlgorithmSHA_512 = 0x000E;
        public const ushort HashAlgorithmSHA_1 = 0x000F;

        /// <summary>The digest of data under the algorithm's hash; null for an unknown id.</summary>
        public static byte[] CreateHash(byte[] data, ushort algorithm)
        {
            switch (algorithm)
            {
                case 0x0001: case 0x0002: case 0x0003: case 0x0004: case 0x0005: case 0x0006:
                case 0x0007: case 0x0008: case 0x0009: case 0x000C:
                    return SHA256.HashData(data);
                case 0x000A: case 0x000D: case 0x0010:
                    return SHA384.HashData(data);
                case 0x000B: case 0x000E: case 0x0011: case 0x0012:
                    return SHA512.HashData(data);
                case 0x000F:
                    return SHA1.HashData(data);
                default:
                    return null;
            }
        }
    }
}

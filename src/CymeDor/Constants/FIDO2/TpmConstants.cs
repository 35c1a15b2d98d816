/*
 * Maps the algorithm ids of the TPM 2.0 registry onto the hash algorithm ids of HashUtility, which
 * the TPM attestation code needs to hash with the algorithm a TPM names.
 */
using CymeDor.Utility;

namespace CymeDor.Constants.FIDO2
{
    /// <summary>TPM 2.0 algorithm ids (TCG Algorithm Registry).</summary>
    public static class TpmConstants
    {
        /// <summary>
        /// TPM_ALG_RSA and TPM_ALG_ECC name key types, while the four SHA ids name hashes.
        /// </summary>
        public const ushort TPM_ALG_RSA = 0x0001;
        public const ushort TPM_ALG_SHA1 = 0x0004;
        public const ushort TPM_ALG_SHA256 = 0x000B;
        public const ushort TPM_ALG_SHA384 = 0x000C;
        public const ushort TPM_ALG_SHA512 = 0x000D;
        public const ushort TPM_ALG_ECC = 0x0023;

        /// <summary>The HashUtility algorithm of a TPM hash algorithm id, or 0 when unsupported.</summary>
        public static ushort TranslateTpmHashingAlgorithm(ushort tpmAlgorithm)
        {
            // An id such as 0x000B becomes HashUtility.HashAlgorithmSHA_256; RSA, ECC and any
            // unlisted id give 0.
            switch (tpmAlgorithm)
            {
                case TPM_ALG_SHA1: return HashUtility.HashAlgorithmSHA_1;
                case TPM_ALG_SHA256: return HashUtility.HashAlgorithmSHA_256;
                case TPM_ALG_SHA384: return HashUtility.HashAlgorithmSHA_384;
                case TPM_ALG_SHA512: return HashUtility.HashAlgorithmSHA_512;
                default: return 0;
            }
        }
    }
}

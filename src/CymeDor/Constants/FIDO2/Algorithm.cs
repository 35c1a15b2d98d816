using System.Collections.Generic;

namespace CymeDor.Constants.FIDO2
{
    /// <summary>
    /// COSE algorithms (RFC 8152 / IANA) offered for WebAuthn credentials, by name, with their COSE
    /// numbers, the FIDO registry signature algorithm ids (ALG_SIGN_*) and the BouncyCastle signer names.
    /// </summary>
    public static class Algorithm
    {
        // FIDO Registry of Predefined Values, ALG_SIGN_* ids
        public const ushort ES256 = 0x0002;  // ALG_SIGN_SECP256R1_ECDSA_SHA256_DER
        public const ushort ES384 = 0x0010;  // ALG_SIGN_SECP384R1_ECDSA_SHA384_RAW (DER signature in WebAuthn)
        public const ushort ES512 = 0x0011;  // ALG_SIGN_SECP521R1_ECDSA_SHA512_RAW (DER signature in WebAuthn)
        public const ushort ES256K = 0x0006; // ALG_SIGN_SECP256K1_ECDSA_SHA256_DER
        public const ushort PS256 = 0x0004;  // ALG_SIGN_RSASSA_PSS_SHA256_DER
        public const ushort PS384 = 0x000A;  // ALG_SIGN_RSASSA_PSS_SHA384_RAW
        public const ushort PS512 = 0x000B;  // ALG_SIGN_RSASSA_PSS_SHA512_RAW
        public const ushort RS256 = 0x000C;  // ALG_SIGN_RSASSA_PKCSV15_SHA256_RAW
        public const ushort RS384 = 0x000D;  // ALG_SIGN_RSASSA_PKCSV15_SHA384_RAW
        public const ushort RS512 = 0x000E;  // ALG_SIGN_RSASSA_PKCSV15_SHA512_RAW
        public const ushort RS1 = 0x000F;    // ALG_SIGN_RSASSA_PKCSV15_SHA1_RAW

        private static readonly Dictionary<string, int> CoseIds = new Dictionary<string, int>
        {
            { "ES256", -7 }, { "RS256", -257 }, { "ES384", -35 }, { "ES512", -36 }, { "PS256", -37 },
            { "PS384", -38 }, { "PS512", -39 }, { "RS384", -258 }, { "RS512", -259 }, { "ES256K", -47 }, { "RS1", -65535 }
        };

        /// <summary>The supported algorithm names, ES256 and RS256 first.</summary>
        public static IEnumerable<string> Values => CoseIds.Keys;

        /// <summary>The name of a COSE algorithm number, or null when it is not supported.</summary>
        public static string Decode(int coseId)
        {
            foreach (var pair in CoseIds)
            {
                if (pair.Value == coseId) return pair.Key;
            }
            return null;
        }

        /// <summary>The COSE number of an algorithm name, or -1 when it is unknown.</summary>
        public static int EncodeToInt(string name)
        {
            return name != null && CoseIds.TryGetValue(name, out int id) ? id : -1;
        }

        /// <summary>
        /// The FIDO signature algorithm id of a COSE algorithm; for ECDSA the COSE curve
        /// (1 = P-256, 2 = P-384, 3 = P-521, 8 = secp256k1) picks it. 0 when unsupported.
        /// </summary>
        public static ushort GetFidoAlgorithm(int coseId, int curve)
        {
            switch (coseId)
            {
                case -7: return curve == 8 ? ES256K : ES256;
                case -35: return ES384;
                case -36: return ES512;
                case -47: return ES256K;
                case -37: return PS256;
                case -38: return PS384;
                case -39: return PS512;
                case -257: return RS256;
                case -258: return RS384;
                case -259: return RS512;
                case -65535: return RS1;
                default: return 0;
            }
        }

        /// <summary>The BouncyCastle signer name of an algorithm name, or null.</summary>
        public static string GetSignerAlgorithm(string name)
        {
            switch (name)
            {
                case "ES256": case "ES256K": return "SHA-256withECDSA";
                case "ES384": return "SHA-384withECDSA";
                case "ES512": return "SHA-512withECDSA";
                case "RS256": return "SHA-256withRSA";
                case "RS384": return "SHA-384withRSA";
                case "RS512": return "SHA-512withRSA";
                case "RS1": return "SHA-1withRSA";
                case "PS256": return "SHA-256withRSAandMGF1";
                case "PS384": return "SHA-384withRSAandMGF1";
                case "PS512": return "SHA-512withRSAandMGF1";
                default: return null;
            }
        }
    }
}

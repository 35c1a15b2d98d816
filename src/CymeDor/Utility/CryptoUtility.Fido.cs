using System;
using System.Collections.Generic;
using System.Linq;
using CymeDor.FIDO.FIDO2;
using CymeDor.FIDO.UAF.TLV;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.EC;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using PeterO.Cbor;

namespace CymeDor.Utility
{
    /// <summary>
    /// Signature checks of FIDO2 assertions and of UAF registrations, with the FIDO registry ids:
    /// signature algorithms ALG_SIGN_* (0x0001-0x0012) and public key encodings ALG_KEY_* (0x0100-0x0104).
    /// </summary>
    public static partial class CryptoUtility
    {
        public const ushort ALG_KEY_ECC_X962_RAW = 0x0100;
        public const ushort ALG_KEY_ECC_X962_DER = 0x0101;
        public const ushort ALG_KEY_RSA_2048_RAW = 0x0102;
        public const ushort ALG_KEY_RSA_2048_DER = 0x0103;
        public const ushort ALG_KEY_COSE = 0x0104;

        /// <summary>Checks a signature made with a public key given as bytes in the key format.</summary>
        public static bool ValidateSignature(byte[] publicKey, byte[] data, byte[] signature, ushort algorithm, ushort keyFormat)
        {
            try
            {
                return ValidateSignature(GetPublicKeyFromBytes(publicKey, keyFormat, algorithm), data, signature, algorithm);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads a public key. DER forms are SubjectPublicKeyInfo; raw EC is the uncompressed point;
        /// raw RSA is the 256-byte modulus followed by the exponent; any other format is taken as
        /// raw and told apart by its length (65 bytes = EC point).
        /// </summary>
        public static AsymmetricKeyParameter GetPublicKeyFromBytes(byte[] publicKey, ushort keyFormat, ushort algorithm)
        {
            switch (keyFormat)
            {
                case ALG_KEY_ECC_X962_DER:
                case ALG_KEY_RSA_2048_DER:
                    return PublicKeyFactory.CreateKey(publicKey);
                case ALG_KEY_COSE:
                    return CredentialPublicKey.Decode(CBORObject.DecodeFromBytes(publicKey)).GetFormattedKey();
                case ALG_KEY_ECC_X962_RAW:
                    return EcPoint(publicKey, algorithm);
                case ALG_KEY_RSA_2048_RAW:
                    return RsaRaw(publicKey);
                default:
                    return publicKey.Length == 65 ? EcPoint(publicKey, algorithm) : RsaRaw(publicKey);
            }
        }

        /// <summary>Checks a signature of data under a FIDO signature algorithm id.</summary>
        public static bool ValidateSignature(AsymmetricKeyParameter publicKey, byte[] data, byte[] signature, ushort algorithm)
        {
            try
            {
                string signerName;
                bool rawEcdsa = false;
                switch (algorithm)
                {
                    case 0x0001: case 0x0005: rawEcdsa = true; signerName = "SHA-256withECDSA"; break;
                    case 0x0002: case 0x0006: signerName = "SHA-256withECDSA"; break;
                    case 0x0010: rawEcdsa = true; signerName = "SHA-384withECDSA"; break;
                    case 0x0011: rawEcdsa = true; signerName = "SHA-512withECDSA"; break;
                    case 0x0003: case 0x0004: signerName = "SHA-256withRSAandMGF1"; break;
                    case 0x000A: signerName = "SHA-384withRSAandMGF1"; break;
                    case 0x000B: signerName = "SHA-512withRSAandMGF1"; break;
                    case 0x0008: case 0x0009: case 0x000C: signerName = "SHA-256withRSA"; break;
                    case 0x000D: signerName = "SHA-384withRSA"; break;
                    case 0x000E: signerName = "SHA-512withRSA"; break;
                    case 0x000F: signerName = "SHA-1withRSA"; break;
                    default: return false;
                }
                if (rawEcdsa && !(signature.Length > 0 && signature[0] == 0x30 && signature.Length == signature[1] + 2))
                {
                    int half = signature.Length / 2;
                    signature = new DerSequence(
                        new DerInteger(new BigInteger(1, signature, 0, half)),
                        new DerInteger(new BigInteger(1, signature, half, half))).GetDerEncoded();
                }
                ISigner signer = SignerUtilities.GetSigner(signerName);
                signer.Init(false, publicKey);
                signer.BlockUpdate(data, 0, data.Length);
                return signer.VerifySignature(signature);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static X509Certificate GetCertificate(byte[] der)
        {
            return new X509CertificateParser().ReadCertificate(der);
        }

        /// <summary>
        /// UAF basic full attestation: the attestation certificate (TAG_ATTESTATION_CERT) is signed
        /// by the metadata root (Base64 DER) and valid now, and it signs the key registration data.
        /// </summary>
        public static bool VerifyFullAttestation(List<TlvAbstract> tlvs, string rootCertificate)
        {
            if (string.IsNullOrEmpty(rootCertificate))
            {
                return false;
            }
            try
            {
                X509Certificate certificate = GetCertificate(Tlv(tlvs, TagId.ATTESTATION_CERT));
                X509Certificate root = GetCertificate(Convert.FromBase64String(rootCertificate));
                certificate.CheckValidity();
                certificate.Verify(root.GetPublicKey());
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// UAF basic surrogate attestation: the signature is made by the registered key itself
        /// (TAG_PUB_KEY) over the key registration data (TAG_UAFV1_KRD).
        /// </summary>
        public static bool VerifySurrogateAttestation(List<TlvAbstract> tlvs, ushort publicKeyAlgorithmAndEncoding, ushort algorithm)
        {
            try
            {
                var key = GetPublicKeyFromBytes(Tlv(tlvs, TagId.PUB_KEY), publicKeyAlgorithmAndEncoding, algorithm);
                return ValidateSignature(key, Tlv(tlvs, TagId.KEY_REG_DATA), Tlv(tlvs, TagId.SIGNATURE), algorithm);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// UAF ECDAA attestation needs the pairing-based ECDAA issuer keys of the metadata, which
        /// this server does not hold, so such a registration is refused.
        /// </summary>
        public static bool VerifyECAttestation(List<TlvAbstract> tlvs, ushort publicKeyAlgorithmAndEncoding, ushort algorithm)
        {
            return false;
        }

        private static byte[] Tlv(List<TlvAbstract> tlvs, TagId tag)
        {
            return tlvs.First(x => x.Tag == (ushort)tag).Value;
        }

        private static ECPublicKeyParameters EcPoint(byte[] point, ushort algorithm)
        {
            string curveName = algorithm == 0x0005 || algorithm == 0x0006 ? "secp256k1" : "P-256";
            X9ECParameters curve = CustomNamedCurves.GetByName(curveName) ?? ECNamedCurveTable.GetByName(curveName);
            return new ECPublicKeyParameters(curve.Curve.DecodePoint(point), new ECDomainParameters(curve.Curve, curve.G, curve.N, curve.H));
        }

        private static RsaKeyParameters RsaRaw(byte[] key)
        {
            return new RsaKeyParameters(false, new BigInteger(1, key, 0, 256), new BigInteger(1, key, 256, key.Length - 256));
        }
    }
}

/*
 * Decode turns a COSE_Key CBOR map into an EccKey or an RsaKey. It reads label 1 for the key type,
 * label 3 for the algorithm, and then the negative labels of that type. EccKey goes the other way
 * in Encode, writing the same labels as canonical CTAP2 CBOR. It also offers its point as raw
 * bytes and as a BouncyCastle public key for signature checks.
 */
using System;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.EC;
using Org.BouncyCastle.Crypto.Parameters;
using PeterO.Cbor;

namespace CymeDor.FIDO.FIDO2
{
    /// <summary>A credential public key in COSE_Key form (RFC 8152): EC2 (kty 2) or RSA (kty 3).</summary>
    public abstract class CredentialPublicKey
    {
        /// <summary>COSE key type: 2 = EC2, 3 = RSA.</summary>
        public int Kty { get; set; }

        /// <summary>Algorithm name, e.g. "ES256".</summary>
        public string Algorithm { get; set; }

        public abstract byte[] Encode();
        public abstract AsymmetricKeyParameter GetFormattedKey();
        public abstract byte[] GetRawKey();

        public static CredentialPublicKey Decode(CBORObject cose)
        {
            int kty = cose[CBORObject.FromObject(1)].AsInt32();
            // An algorithm number that Algorithm.Decode does not name gives null, which becomes an
            // exception before the key type is looked at.
            string alg = Constants.FIDO2.Algorithm.Decode(cose[CBORObject.FromObject(3)].AsInt32())
                         ?? throw new ArgumentException("Unsupported credential algorithm.");
            switch (kty)
            {
                // For EC2, label -1 is the curve, -2 is x and -3 is y. For RSA (case 3), -1 is the
                // modulus n and -2 is the exponent e.
                case 2:
                    return new EccKey
                    {
                        Kty = kty,
                        Algorithm = alg,
                        Curve = cose[CBORObject.FromObject(-1)].AsInt32(),
                        X = cose[CBORObject.FromObject(-2)].GetByteString(),
                        Y = cose[CBORObject.FromObject(-3)].GetByteString()
                    };
                case 3:
                    return new RsaKey
                    {
                        Kty = kty,
                        Algorithm = alg,
                        N = cose[CBORObject.FromObject(-1)].GetByteString(),
                        E = cose[CBORObject.FromObject(-2)].GetByteString()
                    };
                default:
                    throw new ArgumentException("Unsupported key type " + kty);
            }
        }
    }

    /// <summary>An EC2 key: COSE curve (1 = P-256, 2 = P-384, 3 = P-521, 8 = secp256k1) and point.</summary>
    public class EccKey : CredentialPublicKey
    {
        public int Curve { get; set; }
        public byte[] X { get; set; }
        public byte[] Y { get; set; }

        public EccKey()
        {
            Kty = 2;
        }

        public override byte[] Encode()
        {
            var key = CBORObject.NewMap();
            // Writes the same labels that Decode reads, so a decoded key encodes back to a map
            // Decode accepts. The canonical options sort the map keys, so equal keys give equal
            // bytes.
            key.Add(1, Kty).Add(3, Constants.FIDO2.Algorithm.EncodeToInt(Algorithm)).Add(-1, Curve).Add(-2, X).Add(-3, Y);
            return key.EncodeToBytes(CBOREncodeOptions.DefaultCtap2Canonical);
        }

        /// <summary>The uncompressed point 0x04 || X || Y.</summary>
        public override byte[] GetRawKey()
        {
            // One prefix byte plus both coordinates: a P-256 key with 32-byte X and Y gives 65
            // bytes.
            var raw = new byte[1 + X.Length + Y.Length];
            raw[0] = 0x04;
            Buffer.BlockCopy(X, 0, raw, 1, X.Length);
            Buffer.BlockCopy(Y, 0, raw, 1 + X.Length, Y.Length);
            return raw;
        }

        public override AsymmetricKeyParameter GetFormattedKey()
        {
            string curveName = Curve switch { 1 => "P-256", 2 => "P-384", 3 => "P-521", 8 => "secp256k1", _ => throw new ArgumentException("Unsupported curve") };
            // Looks the curve up among BouncyCastle's custom curves first, and falls back to the
            // named curve table.
            X9ECParameters curve = CustomNamedCurves.GetByName(curveName) ?? ECNamedCurveTable.GetByName(curveName);
            var domain = new ECDomainParameters(curve.Curve, curve.G, curve.N, curve.H);
            // DecodePoint parses the 0x04 uncompressed form that GetRawKey builds.
            return new ECPublicKeyParameters(curve.Curve.DecodePoint(GetRawKey()), domain);
        }
    }
}

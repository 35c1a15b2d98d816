/*
 * Holds an RSA public key as modulus and exponent bytes and produces three forms of it: a
 * canonical CBOR map, a BouncyCastle public key parameter, and a plain byte concatenation. Every
 * output method reads N and E, so both must be set first.
 */
using System;
using PeterO.Cbor;
using CBOREncodeOptions = PeterO.Cbor.CBOREncodeOptions;

// ReSharper disable InconsistentNaming

namespace CymeDor.FIDO.FIDO2
{
    public class RsaKey : CredentialPublicKey
    {
        private byte[] n; // modulous
        private byte[] e; // exponent
        
        public RsaKey()
        {
            n = null;
            e = null;
            Algorithm = "undefined"; 
        }

        public byte[] N
        {
            get => n;
            set => n = value;
        }
        public byte[] E
        {
            get => e;
            set => e = value;
        }

        public override byte[] Encode()
        {
            var pkObj = CBORObject.NewMap();
            // Map keys follow COSE key labels: 1 key type, 3 algorithm, -1 modulus, -2 exponent.
            pkObj.Add(1, Kty).Add(3, Algorithm).Add(-1, n).Add(-2, e);
                
            var opt = CBOREncodeOptions.DefaultCtap2Canonical;

            return pkObj.EncodeToBytes(opt);
        }

        public override Org.BouncyCastle.Crypto.AsymmetricKeyParameter GetFormattedKey()
        {
            // Sign 1 reads the bytes as an unsigned big-endian magnitude, so a set high bit is not
            // taken as negative.
            var rsaN = new Org.BouncyCastle.Math.BigInteger(1, N);
            var rsaE = new Org.BouncyCastle.Math.BigInteger(1, E);
            var rsaParams = new Org.BouncyCastle.Crypto.Parameters.RsaKeyParameters(false, rsaN, rsaE);
            return rsaParams;
        }

        public override byte[] GetRawKey()
        {
            // Modulus comes first, then exponent, with no length prefix; a 256-byte modulus and a
            // 3-byte exponent give 259 bytes.
            var pKey = new byte[N.Length + E.Length];
            var ctr = 0;
            Buffer.BlockCopy(N, 0, pKey, ctr, N.Length);
            ctr += N.Length;
            Buffer.BlockCopy(E, 0, pKey, ctr, E.Length);

            return pKey;
        }

        public override string ToString()
        {
            return "";
        }
    }
}

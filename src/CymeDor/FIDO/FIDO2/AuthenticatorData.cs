/*
 * Parses raw WebAuthn authenticator data. The fixed 37-byte head is split into fields, and the
 * rest is read as one stream in which the attested credential data, when present, comes before the
 * extensions. AttestationData.Read and CBORObject.Read both consume that same stream, so each
 * starts where the previous one stopped. Any bytes left over make the constructor throw. The flag
 * and rpId checks then work only on the parsed fields.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using PeterO.Cbor;
using ElsaRix.JSON.Type;

namespace CymeDor.FIDO.FIDO2
{
    /// <summary>
    /// WebAuthn authenticator data: rpIdHash (32), flags (1), signCount (4, big-endian), then the
    /// attested credential data when the AT flag is set, then extensions when ED is set.
    /// </summary>
    public class AuthenticatorData
    {
        public const byte FLAG_UP = 0x01;
        public const byte FLAG_UV = 0x04;
        public const byte FLAG_AT = 0x40;
        public const byte FLAG_ED = 0x80;

        public byte[] Bytes { get; private set; }
        public byte[] RpIdHash { get; private set; }
        public byte Flags { get; private set; }

        /// <summary>
        /// The four counter bytes as they are read in machine order; callers take them back to
        /// big-endian with BitUtility.ToUInt32BE(BitConverter.GetBytes(SignCount)).
        /// </summary>
        public uint SignCount { get; private set; }

        public AttestationData AttestationData { get; private set; }
        public CBORObject Extensions { get; private set; }

        public AuthenticatorData(byte[] bytes)
        {
            // 37 is the fixed head: 32 hash bytes, 1 flag byte and 4 counter bytes. Anything
            // shorter throws before any field is set.
            if (bytes == null || bytes.Length < 37)
            {
                throw new ArgumentException("Authenticator data is too short.");
            }
            Bytes = bytes;
            RpIdHash = bytes.Take(32).ToArray();
            Flags = bytes[32];
            SignCount = BitConverter.ToUInt32(bytes, 33);

            // The stream covers only what follows the head. For input of exactly 37 bytes it is
            // empty, which passes only when neither AT nor ED is set.
            using var stream = new MemoryStream(bytes, 37, bytes.Length - 37);
            // AT is handled before ED because both read the same stream in sequence, and the
            // credential data sits first.
            if ((Flags & FLAG_AT) != 0)
            {
                AttestationData = AttestationData.Read(stream);
            }
            if ((Flags & FLAG_ED) != 0)
            {
                Extensions = CBORObject.Read(stream);
            }
            // Bytes claimed by neither section are rejected, for example extension data sent while
            // the ED flag is clear.
            if (stream.Position != stream.Length)
            {
                throw new ArgumentException("Authenticator data has trailing bytes.");
            }
        }

        public static AuthenticatorData Decode(string base64Url)
        {
            return new AuthenticatorData(Base64UrlData.Decode(base64Url));
        }

        public bool IsUserPresent() => (Flags & FLAG_UP) != 0;

        public bool IsUserVerified() => (Flags & FLAG_UV) != 0;

        public bool IsRpIdHashValid(string rpId)
        {
            return RpIdHash.SequenceEqual(SHA256.HashData(Encoding.UTF8.GetBytes(rpId)));
        }
    }

    /// <summary>Attested credential data: AAGUID (16), credential id length (2, BE), id, COSE key.</summary>
    public class AttestationData
    {
        public byte[] Aaguid { get; set; }
        public byte[] CredentialId { get; set; }
        public CredentialPublicKey PublicKey { get; set; }

        internal static AttestationData Read(Stream stream)
        {
            var reader = new BinaryReader(stream);
            var data = new AttestationData { Aaguid = reader.ReadBytes(16) };
            byte[] lengthBytes = reader.ReadBytes(2);
            // At the end of the stream ReadBytes returns fewer bytes instead of throwing, so short
            // input is caught by comparing lengths.
            if (data.Aaguid.Length != 16 || lengthBytes.Length != 2)
            {
                throw new ArgumentException("Attested credential data is too short.");
            }
            // The credential id length is big-endian: bytes 0x00 0x40 give 64.
            int length = (lengthBytes[0] << 8) | lengthBytes[1];
            data.CredentialId = reader.ReadBytes(length);
            if (data.CredentialId.Length != length)
            {
                throw new ArgumentException("Credential id is truncated.");
            }
            data.PublicKey = CredentialPublicKey.Decode(CBORObject.Read(stream));
            return data;
        }
    }
}

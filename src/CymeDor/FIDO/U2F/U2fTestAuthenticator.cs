/*
 * Registration makes a fresh P-256 credential and seals its private key with the app id hash into
 * the key handle. It then signs the U2F registration message with the attestation key. Signing
 * walks the sign requests and opens each key handle. It checks that the sealed app id hash matches
 * the request, rebuilds the private key, and signs the assertion with the next shared counter
 * value. Both paths build client data, sign over its SHA-256 hash, and return that client data in
 * the response.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Newtonsoft.Json;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using ElsaRix.JSON.Type;
using DalsaRo.Crypto;

namespace CymeDor.FIDO.U2F
{
    /// <summary>
    /// A software FIDO U2F security key for conformance tests. It keeps no key store: each key
    /// handle is the credential's private key and app id hash sealed (AES-GCM) under a key that
    /// lives as long as the process, so a handle made by another key is refused. It attests with
    /// a self-signed P-256 certificate and keeps one signature counter for all its credentials.
    /// </summary>
    public static class U2fTestAuthenticator
    {
        private static readonly byte[] WrappingKey = RandomNumberGenerator.GetBytes(32);
        private static readonly AsymmetricCipherKeyPair AttestationKey = NewKeyPair();
        /// <summary>
        /// Static initialisers run in textual order, and CreateAttestationCertificate reads
        /// AttestationKey, so this field must stay below it.
        /// </summary>
        private static readonly byte[] AttestationCertificate = CreateAttestationCertificate();
        private static int _counter;

        /// <summary>Answers the first register request with a RegisterResponse.</summary>
        public static RegisterResponse ProcessRegisterRequest(U2fRequest u2fRequest, string securityKeyName, string origin)
        {
            // Only the first register request is answered. A null request, a null list or an empty
            // list throws.
            RegisterRequest request = u2fRequest?.RegisterRequestList?.FirstOrDefault()
                                      ?? throw new ArgumentException("No register request.");
            var clientData = new ClientData { Type = ClientData.TYPE_FINISH_ENROLLMENT, Challenge = request.Challenge, Origin = origin };
            byte[] appIdHash = HashUtil.CreateSHA256Hash(request.AppId);
            byte[] clientDataHash = HashUtil.CreateSHA256Hash(clientData.ToJson(Formatting.None));

            AsymmetricCipherKeyPair credential = NewKeyPair();
            byte[] publicKey = ((ECPublicKeyParameters)credential.Public).Q.GetEncoded(false);
            byte[] privateKey = ((ECPrivateKeyParameters)credential.Private).D.ToByteArrayUnsigned();
            // The plaintext is the private scalar followed by the 32-byte app id hash. With a
            // 32-byte scalar that is 64 bytes, so the handle becomes 12 + 16 + 64 = 92 bytes,
            // which fits the single length byte written below.
            byte[] keyHandle = Wrap(privateKey.Concat(appIdHash).ToArray());

            // The signed data is 0x00, the app id hash, the client data hash, the key handle and
            // the uncompressed public point, in that order.
            byte[] signature = Sign(AttestationKey.Private, new byte[] { 0x00 }, appIdHash, clientDataHash, keyHandle, publicKey);
            // Registration data is 0x05, the public point, the handle length, the handle, the DER
            // certificate and the signature.
            byte[] registrationData = new byte[] { 0x05 }.Concat(publicKey).Concat(new[] { (byte)keyHandle.Length })
                .Concat(keyHandle).Concat(AttestationCertificate).Concat(signature).ToArray();

            return new RegisterResponse
            {
                ClientData = clientData,
                RegistrationData = new Base64UrlData(registrationData),
                SecurityKeyName = securityKeyName,
                SessionId = request.SessionId
            };
        }

        /// <summary>Answers the first sign request whose key handle this key made with a SignResponse.</summary>
        public static SignResponse ProcessSignRequest(U2fRequest u2fRequest, string origin)
        {
            foreach (SignRequest request in u2fRequest?.SignRequestList ?? Enumerable.Empty<SignRequest>())
            {
                byte[] appIdHash = HashUtil.CreateSHA256Hash(request.AppId);
                byte[] sealedKey = Unwrap(request.KeyHandle?.Bytes);
                // A handle that does not open under this process's key is skipped, as is one whose
                // last 32 bytes are another app id hash. Either case moves on to the next request
                // instead of failing the call.
                if (sealedKey == null || !sealedKey.Skip(sealedKey.Length - 32).SequenceEqual(appIdHash))
                {
                    continue;
                }
                // The scalar is everything before the app id hash. The domain parameters are
                // borrowed from the attestation key, which NewKeyPair also puts on P-256.
                var privateKey = new ECPrivateKeyParameters(new BigInteger(1, sealedKey, 0, sealedKey.Length - 32),
                    ((ECPrivateKeyParameters)AttestationKey.Private).Parameters);

                var clientData = new ClientData { Type = ClientData.TYPE_GET_ASSERTION, Challenge = request.Challenge, Origin = origin };
                byte[] userPresence = { 0x01 };
                // One counter serves all credentials, raised atomically so parallel calls get
                // distinct values.
                uint counter = (uint)Interlocked.Increment(ref _counter);
                // Big-endian: counter 258 becomes 00 00 01 02.
                byte[] counterBytes = { (byte)(counter >> 24), (byte)(counter >> 16), (byte)(counter >> 8), (byte)counter };
                // The signed data is the app id hash, the user presence byte, the counter and the
                // client data hash.
                byte[] signature = Sign(privateKey, appIdHash, userPresence, counterBytes,
                    HashUtil.CreateSHA256Hash(clientData.ToJson(Formatting.None)));

                return new SignResponse
                {
                    KeyHandle = request.KeyHandle,
                    ClientData = clientData,
                    SignatureData = new Base64UrlData(userPresence.Concat(counterBytes).Concat(signature).ToArray()),
                    SessionId = request.SessionId
                };
            }
            // Reached when no request carries a handle that this authenticator can open.
            throw new ArgumentException("No sign request for a key of this authenticator.");
        }

        private static AsymmetricCipherKeyPair NewKeyPair()
        {
            var generator = new ECKeyPairGenerator();
            generator.Init(new ECKeyGenerationParameters(Org.BouncyCastle.Asn1.Sec.SecObjectIdentifiers.SecP256r1, new SecureRandom()));
            return generator.GenerateKeyPair();
        }

        private static byte[] CreateAttestationCertificate()
        {
            var generator = new X509V3CertificateGenerator();
            var name = new X509Name("CN=CymeDor U2F Test Authenticator, O=CymeDor, OU=Authenticator Attestation, C=US");
            generator.SetSerialNumber(BigInteger.One);
            generator.SetIssuerDN(name);
            generator.SetSubjectDN(name);
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddYears(5));
            generator.SetPublicKey(AttestationKey.Public);
            return generator.Generate(new Asn1SignatureFactory("SHA256WITHECDSA", AttestationKey.Private)).GetEncoded();
        }

        /// <summary>
        /// Feeds each part into one SHA-256 ECDSA signer in order, so the result equals a signature
        /// over their concatenation.
        /// </summary>
        private static byte[] Sign(AsymmetricKeyParameter key, params byte[][] parts)
        {
            ISigner signer = SignerUtilities.GetSigner("SHA-256withECDSA");
            signer.Init(true, key);
            foreach (byte[] part in parts)
            {
                signer.BlockUpdate(part, 0, part.Length);
            }
            return signer.GenerateSignature();
        }

        private static byte[] Wrap(byte[] data)
        {
            // Uses a fresh 12-byte nonce per handle. The output is nonce, then the 16-byte tag,
            // then the ciphertext, which is the layout Unwrap splits.
            byte[] nonce = RandomNumberGenerator.GetBytes(12);
            byte[] cipher = new byte[data.Length];
            byte[] tag = new byte[16];
            using (var aes = new AesGcm(WrappingKey, 16))
            {
                aes.Encrypt(nonce, data, cipher, tag);
            }
            return nonce.Concat(tag).Concat(cipher).ToArray();
        }

        private static byte[] Unwrap(byte[] keyHandle)
        {
            // 28 bytes are nonce plus tag, so a handle needs at least one ciphertext byte.
            if (keyHandle == null || keyHandle.Length <= 28)
            {
                return null;
            }
            byte[] data = new byte[keyHandle.Length - 28];
            try
            {
                using var aes = new AesGcm(WrappingKey, 16);
                aes.Decrypt(keyHandle.AsSpan(0, 12), keyHandle.AsSpan(28), keyHandle.AsSpan(12, 16), data);
                return data;
            }
            catch (CryptographicException)
            {
                // A tag mismatch, from a handle sealed under another key or altered, returns null
                // instead of throwing.
                return null;
            }
        }
    }
}

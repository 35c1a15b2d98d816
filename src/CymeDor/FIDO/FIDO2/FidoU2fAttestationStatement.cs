/*
 * Handles the fido-u2f attestation format. The constructor takes the certificate and signature out
 * of the attStmt map, and Encode writes them back in the same shape. Verify rebuilds the U2F
 * registration message from the authenticator data and the client data hash, then checks it
 * against the certificate's key.
 */
using System;
using System.Linq;
using FidoMdsDb.Context;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using PeterO.Cbor;

namespace CymeDor.FIDO.FIDO2
{
    /// <summary>"fido-u2f": a U2F key's attestation certificate signs the U2F registration message.</summary>
    public class FidoU2fAttestationStatement : AttestationStatement
    {
        public byte[] Signature { get; set; }
        public byte[] AttestationCertificate { get; set; }

        public FidoU2fAttestationStatement(CBORObject attStmtObj)
        {
            CBORObject x5c = attStmtObj["x5c"];
            // Exactly one certificate is accepted. An empty or longer chain, a non-array x5c, or a
            // missing sig throws.
            if (x5c == null || x5c.Type != CBORType.Array || x5c.Count != 1 || attStmtObj["sig"] == null)
            {
                throw new ArgumentException("fido-u2f attestation needs one x5c certificate and sig.");
            }
            AttestationCertificate = x5c[0].GetByteString();
            Signature = attStmtObj["sig"].GetByteString();
        }

        public override byte[] Encode()
        {
            var map = CBORObject.NewMap();
            map.Add("x5c", CBORObject.NewArray().Add(AttestationCertificate));
            map.Add("sig", Signature);
            return map.EncodeToBytes(options);
        }

        public override string GetName() => "FIDO U2F Attestation";

        public override bool Verify(FidoMdsDbContext fidoMdsDbCtx, CollectedClientData clientData, AuthenticatorData authenticatorData)
        {
            try
            {
                X509Certificate certificate = new X509CertificateParser().ReadCertificate(AttestationCertificate);
                // Both keys must be EC, and the credential must be an EccKey on COSE curve 1
                // (P-256), whose uncompressed point goes into the signed message.
                if (certificate.GetPublicKey() is not ECPublicKeyParameters ||
                    authenticatorData.AttestationData?.PublicKey is not EccKey key || key.Curve != 1)
                {
                    return false;
                }
                // 0x00 || rpIdHash || clientDataHash || credentialId || publicKey (uncompressed point)
                byte[] message = new byte[] { 0x00 }
                    .Concat(authenticatorData.RpIdHash)
                    .Concat(clientData.GetHash())
                    .Concat(authenticatorData.AttestationData.CredentialId)
                    .Concat(key.GetRawKey()).ToArray();
                // The signature is checked as ECDSA with SHA-256 over the whole message.
                var signer = SignerUtilities.GetSigner("SHA-256withECDSA");
                signer.Init(false, certificate.GetPublicKey());
                signer.BlockUpdate(message, 0, message.Length);
                return signer.VerifySignature(Signature);
            }
            catch (Exception)
            {
                // Any parse or verification error becomes false, so callers see a single failure
                // result.
                return false;
            }
        }
    }
}

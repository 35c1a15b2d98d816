/*
 * Decodes a base64url attestation object from a registration into its CBOR map and splits it into
 * the format name, the parsed authenticator data and a statement object. The format chooses the
 * statement class, and each class later verifies its own attStmt.
 */
using System;
using PeterO.Cbor;
using CymeDor.Constants.FIDO2;
using ElsaRix.JSON.Type;

namespace CymeDor.FIDO.FIDO2
{
    /// <summary>The CBOR attestation object of a registration: fmt, attStmt and authData.</summary>
    public class AttestationObject
    {
        public string Format { get; }
        public AuthenticatorData AuthenticatorData { get; }
        public AttestationStatement AttestationStatement { get; }

        public AttestationObject(string base64Url)
        {
            // The input is base64url, the URL-safe alphabet, not plain base64.
            CBORObject cbor = CBORObject.DecodeFromBytes(Base64UrlData.Decode(base64Url));
            Format = cbor["fmt"].AsString();
            // The raw authData bytes are handed to AuthenticatorData to parse.
            AuthenticatorData = new AuthenticatorData(cbor["authData"].GetByteString());
            CBORObject attStmt = cbor["attStmt"];
            // Only packed, tpm, fido-u2f and none are accepted, and any other fmt throws
            // ArgumentException, so no object is built for it.
            AttestationStatement = Format switch
            {
                AttestationStatementFormat.PACKED_ATTESTATION => new PackedAttestationStatement(attStmt),
                AttestationStatementFormat.TPM_ATTESTATION => new TpmAttestationStatement(attStmt),
                AttestationStatementFormat.FIDO_U2F_ATTESTATION => new FidoU2fAttestationStatement(attStmt),
                AttestationStatementFormat.NONE_ATTESTATION => new NoneAttestationStatement(attStmt),
                _ => throw new ArgumentException("Unsupported attestation format " + Format)
            };
        }
    }
}

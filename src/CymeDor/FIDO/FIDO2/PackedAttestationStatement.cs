/*
 * Parses, re-encodes, compares and verifies a FIDO2 "packed" attestation statement held in a CBOR
 * map. The CBOR constructor fills the certificate, chain, signature and algorithm fields, which
 * Encode writes back and Equals compares byte by byte. Verify takes one of two paths. With an x5c
 * chain, it checks the attestation certificate's subject and AAGUID, verifies the signature with
 * the certificate key, checks FIDO metadata status and tries each metadata root against the chain.
 * Without x5c, it checks a self signature made with the credential public key. Any exception
 * inside Verify becomes a false result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FidoMdsDb.Context;
using FidoMdsDb.Entity;
using log4net;
using Newtonsoft.Json;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using PeterO.Cbor;
using CymeDor.Constants.FIDO2;
using CymeDor.Logging;
using CymeDor.Utility;
using Algorithm = CymeDor.Constants.FIDO2.Algorithm;

// ReSharper disable InconsistentNaming

namespace CymeDor.FIDO.FIDO2
{
    public class PackedAttestationStatement : AttestationStatement
    {
        public byte[] Signature { get; set; }
        public byte[] AttestationCertificate { get; set; }
        /// <summary>
        /// Holds the x5c certificates after the first one, in their CBOR order. Verify appends
        /// metadata roots to this same list while it checks the chain.
        /// </summary>
        public List<byte[]> CaCertChain { get; set; }
        public string Algorithm { get; set; }
        public byte[] EcdaaKeyId { get; set; }
        /// <summary>
        /// Set only by the CBOR constructor when x5c is a non-empty array. It selects the
        /// certificate path in Verify and stays false after the parameterless constructor.
        /// </summary>
        public bool HasX5c { get; set; }

        private static readonly ILog _log = LogManager.GetLogger(typeof(PackedAttestationStatement));

        /// <summary>
        /// Leaves the byte, list and algorithm properties null for callers that fill them before
        /// Encode. HasX5c keeps its default of false.
        /// </summary>
        public PackedAttestationStatement()
        {
            Signature = null;
            AttestationCertificate = null;
            CaCertChain = null;
            Algorithm = null;
            EcdaaKeyId = null;
        }

        /// <summary>
        /// Reads only text-string keys and ignores other key types and unknown names. It requires
        /// an "alg" entry that Decode turns into a non-empty name.
        /// </summary>
        public PackedAttestationStatement(CBORObject attStmtObj)
        {
            foreach (var key in attStmtObj.Keys)
            {
                if (key.Type == CBORType.TextString)
                {
                    if (key.AsString() == "x5c") //The X.509 certificate for the attesting key. When present, this will be an array starting with the attesting certificate (DER encoded) followed by additional certificates.
                    {
                        // An x5c that is not an array, or is empty, is skipped, which leaves
                        // HasX5c false so Verify takes the self-attestation path.
                        if (attStmtObj[key].Type == CBORType.Array && attStmtObj[key].Count > 0)
                        {
                            HasX5c = true;
                            var x5cArrayContents = attStmtObj[key];

                            AttestationCertificate = x5cArrayContents[0].GetByteString();

                            // The chain list is created even when x5c holds one certificate. For
                            // example, three x5c entries give index 0 as AttestationCertificate
                            // and indexes 1 and 2 as a CaCertChain of count 2, while one entry
                            // gives an empty list.
                            CaCertChain = new List<byte[]>();

                            if (x5cArrayContents.Count > 1)
                            {
                                for (var i = 1; i < x5cArrayContents.Count; i++)
                                {
                                    CaCertChain.Add(x5cArrayContents[i].GetByteString());
                                }
                            }
                        }
                    }
                    else if (key.AsString() == "sig")
                    {
                        Signature = attStmtObj[key].GetByteString();
                    }
                    else if (key.AsString() == "alg")
                    {
                        var alg = attStmtObj[key].AsInt32();

                        Algorithm = Constants.FIDO2.Algorithm.Decode(alg); 
                    }
                }
            }

            // A missing alg, or one that Decode maps to null or empty, rejects the whole statement
            // with an exception.
            if (string.IsNullOrEmpty(Algorithm))
            {
                throw new ArgumentException("Invalid input");
            }
        }

        /// <summary>
        /// Writes x5c on every call, as an empty array when no certificates are set. It adds
        /// ecdaaKeyId only when present and turns the algorithm name back into its integer
        /// identifier.
        /// </summary>
        public override byte[] Encode()
        {
            var packed = CBORObject.NewMap();
            var x5c = CBORObject.NewArray();
            if (AttestationCertificate != null) x5c.Add(AttestationCertificate);

            if (CaCertChain != null)
            {
                foreach (var cert in CaCertChain)
                {
                    x5c.Add(cert);
                }
            }

            packed.Add("x5c", x5c);

            if (EcdaaKeyId != null) packed.Add("ecdaaKeyId", EcdaaKeyId);
            packed.Add("sig", Signature);
            packed.Add("alg", Constants.FIDO2.Algorithm.EncodeToInt(Algorithm));

            return packed.EncodeToBytes(options);
        }

        /// <summary>
        /// Compares certificate, signature and chain contents with SequenceEqual, not by array
        /// reference.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is PackedAttestationStatement item)) return false;

            // If either attestation certificate is null, the two match only when both are null.
            // Otherwise their bytes are compared.
            if (AttestationCertificate == null || item.AttestationCertificate == null
                    ? AttestationCertificate != item.AttestationCertificate
                    : !AttestationCertificate.SequenceEqual(item.AttestationCertificate)) return false;

            if (!Signature.SequenceEqual(item.Signature)) return false;

            // The null-conditional counts differ when just one chain is null, so that case returns
            // false. Equal counts lead to an element-by-element comparison in order.
            if (CaCertChain?.Count == item.CaCertChain?.Count)
            {
                if (CaCertChain != null)
                {
                    for (var i = 0; i < CaCertChain.Count; i++)
                    {
                        if (!CaCertChain.ElementAt(i).SequenceEqual(item.CaCertChain.ElementAt(i)))
                        {
                            return false;
                        }
                    }
                }
                else
                {
                    return item.CaCertChain == null;
                }
            }
            else
            {
                return false;
            }

            if (item.Algorithm != Algorithm) return false;
            return true;
        }

        public override string GetName()
        {
            return "Packed Attestation";
        }

        public override bool Verify(FidoMdsDbContext fidoMdsDbCtx, CollectedClientData clientData, AuthenticatorData authenticatorData)
        {
            _log.DebugWithContext("START");

            try
            {
                if (HasX5c)
                {
                    _log.DebugWithContext("HasX5c");

                    var certificate = new X509CertificateParser().ReadCertificate(AttestationCertificate);

                    // The AAGUID string is built once and used both for the certificate's AAGUID
                    // extension check and for the metadata lookup.
                    var attestedAaguid = BitUtility.GetGuidString(authenticatorData.AttestationData.Aaguid);

                    if (VerifyPackedAttestationCertificateRequirements(certificate, attestedAaguid))
                    {
                        int algId = Constants.FIDO2.Algorithm.EncodeToInt(Algorithm);
                        ushort fidoAlg;

                        if (authenticatorData.AttestationData.PublicKey is EccKey eccKey)
                        {
                            var curve = eccKey.Curve;
                            fidoAlg = Constants.FIDO2.Algorithm.GetFidoAlgorithm(algId, curve);
                        }
                        else
                        {
                            fidoAlg = Constants.FIDO2.Algorithm.GetFidoAlgorithm(algId, 0);
                        }

                        var authenticatorDataBytes = authenticatorData.Bytes; //data for registration event, authenticatorData;attestationObject.authData;
                        var clientDataHash = clientData.GetHash(); //data for assertion event, clientDataJSON (SHA-256 whatever alg is)

                        var keyAlg = authenticatorData.AttestationData.PublicKey.Algorithm;
                        // the attestation certificate's key signs with the statement's alg, not the credential's (keyAlg)
                        var signerAlg = Constants.FIDO2.Algorithm.GetSignerAlgorithm(Algorithm);

                        var signer = SignerUtilities.GetSigner(signerAlg);
                        signer.Init(false, certificate.GetPublicKey());
                        // The signed message is the raw authenticator data followed by the client
                        // data hash, fed in that order. Swapping the two BlockUpdate calls would
                        // change the digest, and no valid signature would verify.
                        signer.BlockUpdate(authenticatorDataBytes, 0, authenticatorDataBytes.Length);
                        signer.BlockUpdate(clientDataHash, 0, clientDataHash.Length);

                        if (!signer.VerifySignature(Signature))
                        {
                            _log.DebugWithContext("signer.VerifySignature FAILED.");
                            return false;
                        }

                        // A missing metadata entry only logs a warning. The statement is then
                        // accepted on the certificate checks and signature alone, without a chain
                        // check.
                        var authenticator =
                            MetadataBlobPayloadEntry.GetByAaguid(fidoMdsDbCtx, attestedAaguid);

                        if (authenticator == null)
                        {
                            _log.WarnWithContext("Unable to locate metadata for AAGUID: " + attestedAaguid);
                        }
                        else
                        {
                            _log.DebugWithContext("authenticator.StatusReports: BEFORE");

                            // Takes the report with the latest EffectiveDate. An empty report list
                            // makes Last throw, which the catch at the end of Verify turns into
                            // false.
                            var latestStatus = authenticator.StatusReports.OrderBy(report => report.EffectiveDate)
                                .Last()
                                .Status;

                            _log.DebugWithContext("authenticator.StatusReports: AFTER");

                            // These statuses reject the authenticator. The exception thrown here
                            // is caught by the catch at the end of Verify, so callers see false
                            // rather than an exception.
                            if (latestStatus == "ATTESTATION_KEY_COMPROMISE" ||
                                latestStatus == "USER_VERIFICATION_BYPASS" ||
                                latestStatus == "USER_KEY_REMOTE_COMPROMISE" ||
                                latestStatus == "USER_KEY_PHYSICAL_COMPROMISE")
                            {
                                _log.ErrorWithContext("Metadata indicates invalid authenticator status.");
                                throw new ArgumentException("Metadata indicates invalid authenticator status.");
                            }

                            var hasValidCertChain = false;

                            // Tries each metadata root in turn by appending it to the x5c chain
                            // and validating the whole list. A failing root is removed before the
                            // next attempt, while a passing root stays in CaCertChain after Verify
                            // returns. For example, with chain [I] and roots R1 and R2, [I, R1]
                            // fails and R1 is removed, then [I, R2] passes and the loop stops.
                            foreach (AttestationRootCertificate certificateWrapper in authenticator.MetadataStatement
                                         .AttestationRootCertificates)
                            {
                                var rootCert = Base64Url.Decode(certificateWrapper.Certificate);

                                CaCertChain.Add(rootCert);

                                if (VerifyAttestationCertChain(CaCertChain))
                                {
                                    hasValidCertChain = true;
                                    break;
                                }

                                CaCertChain.Remove(rootCert);
                            }

                            if (!hasValidCertChain)
                            {
                                _log.ErrorWithContext("Certificate chain is invalid.");
                                return false;
                            }
                        }
                    }
                    else
                    {
                        _log.ErrorWithContext(
                            "PackedAttestationStatement:Verify: VerifyPackedAttestationCertificateRequirements() FAILED.");
                        return false;
                    }
                }
                else
                {
                    // Surrogate basic attestation.
                    int algId = Constants.FIDO2.Algorithm.EncodeToInt(Algorithm);
                    ushort fidoAlg;

                    if (authenticatorData.AttestationData.PublicKey is EccKey eccKey)
                    {
                        var curve = eccKey.Curve;
                        fidoAlg = Constants.FIDO2.Algorithm.GetFidoAlgorithm(algId, curve);
                    }
                    else
                    {
                        fidoAlg = Constants.FIDO2.Algorithm.GetFidoAlgorithm(algId, 0);
                    }

                    // Builds the same authenticator data then client data hash order in a single
                    // buffer. With n bytes of authenticator data and an h-byte hash, the buffer is
                    // n+h bytes long and the hash starts at offset n.
                    var clientDataHash = clientData.GetHash(1); //data for assertion event, clientDataJSON
                    var localAuthenticatorDataBytes = authenticatorData.Bytes; //data for registration event, authenticatorData || attestationObject.authData;
                    var signatureBytes = new byte[clientDataHash.Length + localAuthenticatorDataBytes.Length];

                    var offset = 0;

                    Buffer.BlockCopy(localAuthenticatorDataBytes, 0, signatureBytes, 0, localAuthenticatorDataBytes.Length);

                    offset += localAuthenticatorDataBytes.Length;

                    Buffer.BlockCopy(clientDataHash, 0, signatureBytes, offset, clientDataHash.Length);

                    // Unlike the x5c path, the verifying key here is the newly registered
                    // credential key, and the signer algorithm comes from that key rather than
                    // from the statement's alg.
                    CredentialPublicKey pubKeyIn = authenticatorData.AttestationData.PublicKey;
                    AsymmetricKeyParameter credPubKey = pubKeyIn.GetFormattedKey();

                    var keyAlg = authenticatorData.AttestationData.PublicKey.Algorithm;
                    var signerAlg = Constants.FIDO2.Algorithm.GetSignerAlgorithm(keyAlg);

                    var signer = SignerUtilities.GetSigner(signerAlg);
                    signer.Init(false, credPubKey);
                    signer.BlockUpdate(signatureBytes, 0, signatureBytes.Length);

                    if (!signer.VerifySignature(Signature))
                    {
                        return false;
                    }
                }
            }
            catch (Exception)
            {
                // Every exception raised inside the try, including those from certificate parsing,
                // metadata lookup, subject parsing and the status check, is reported as false.
                return false;
            }

            return true;
        }

        /// <summary>
        /// Requires a version 3 certificate whose subject has C as a listed ISO 3166 two-letter
        /// code, plus O, CN and an OU equal to "Authenticator Attestation". The AAGUID extension
        /// may be absent, but when present it must contain the attested AAGUID.
        /// </summary>
        private bool VerifyPackedAttestationCertificateRequirements(X509Certificate certificate, string attestedAaguid)
        {
            _log.DebugWithContext("START");
            
            var aaguidExtensionIdentifier = new DerObjectIdentifier("1.3.6.1.4.1.45724.1.1.4");
            Asn1OctetString aaguidExtension = certificate.GetExtensionValue(aaguidExtensionIdentifier);


            var subject =
                ParseCertificateSubject(certificate.SubjectDN);

            return certificate.Version == 3 &&
                   subject.ContainsKey("C") && ISO3166.Country.List.Any(country => country.TwoLetterCode == subject["C"]) &&
                   subject.ContainsKey("O") &&
                   subject.ContainsKey("OU") && subject["OU"] == "Authenticator Attestation" &&
                   subject.ContainsKey("CN") &&
                   (aaguidExtension == null ||
                    compareAaguid(attestedAaguid, aaguidExtension.ToString()));
        }

        /// <summary>
        /// Removes hyphens and lowercases the attested value, then looks for it anywhere in the
        /// extension's string form. For example, "01234567-89AB-CDEF-0123-456789ABCDEF" becomes
        /// "0123456789abcdef0123456789abcdef".
        /// </summary>
        private bool compareAaguid(string attestedAaguid, string certificateAaguid)
        {
            return certificateAaguid.Contains(attestedAaguid.Replace("-", "").ToLower());
        }

        /// <summary>
        /// Splits the subject's text form on commas, then splits each part on '='. The name is the
        /// text before the first '=', and the value is the text up to any second '='. A duplicate
        /// name makes ToDictionary throw, and a part with no '=' makes arr[1] throw. Both cases end
        /// as false inside Verify.
        /// </summary>
        private Dictionary<string, string> ParseCertificateSubject(X509Name subject)
        {
            var nameValues = subject.ToString().Split(',').Select(nameValue => new
            {
                name = nameValue,
                arr = nameValue.Split('=')
            }).Select(a => new
            {
                Name = a.arr[0], Value = a.arr[1]
            });

            return nameValues.ToDictionary(x => x.Name, y => y.Value);
        }
    }
}

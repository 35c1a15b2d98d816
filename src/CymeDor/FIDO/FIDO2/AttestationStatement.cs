using System;
using System.Collections.Generic;
using FidoMdsDb.Context;
using Org.BouncyCastle.X509;
using PeterO.Cbor;

namespace CymeDor.FIDO.FIDO2
{
    /// <summary>The attStmt of one attestation format.</summary>
    public abstract class AttestationStatement
    {
        protected CBOREncodeOptions options = CBOREncodeOptions.DefaultCtap2Canonical;

        public abstract byte[] Encode();

        public abstract string GetName();

        public abstract bool Verify(FidoMdsDbContext fidoMdsDbCtx, CollectedClientData clientData, AuthenticatorData authenticatorData);

        /// <summary>
        /// True when each DER certificate of the chain (leaf first) is in its validity period and
        /// signed by the next one, and the last one is self-signed.
        /// </summary>
        public virtual bool VerifyAttestationCertChain(List<byte[]> chain)
        {
            if (chain == null || chain.Count == 0)
            {
                return false;
            }
            try
            {
                var parser = new X509CertificateParser();
                var certificates = chain.ConvertAll(der => parser.ReadCertificate(der));
                for (int i = 0; i < certificates.Count; i++)
                {
                    X509Certificate issuer = i + 1 < certificates.Count ? certificates[i + 1] : certificates[i];
                    certificates[i].CheckValidity();
                    certificates[i].Verify(issuer.GetPublicKey());
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    /// <summary>"none": the authenticator gives no attestation; attStmt must be empty.</summary>
    public class NoneAttestationStatement : AttestationStatement
    {
        private readonly int _entries;

        public NoneAttestationStatement(CBORObject attStmtObj)
        {
            _entries = attStmtObj?.Count ?? 0;
        }

        public override byte[] Encode() => CBORObject.NewMap().EncodeToBytes(options);

        public override string GetName() => "None Attestation";

        public override bool Verify(FidoMdsDbContext fidoMdsDbCtx, CollectedClientData clientData, AuthenticatorData authenticatorData)
        {
            return _entries == 0;
        }
    }
}

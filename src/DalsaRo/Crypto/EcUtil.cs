using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.EC;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace DalsaRo.Crypto;

/// <summary>ECDSA P-256 helpers of FIDO U2F.</summary>
public static class EcUtil
{
    private static readonly X9ECParameters Curve = CustomNamedCurves.GetByName("P-256");

    /// <summary>A P-256 public key from its encoded point (0x04 || X || Y).</summary>
    public static ECPublicKeyParameters PublicKeyFromEncodedBytes(byte[] encodedPoint)
    {
        var domain = new ECDomainParameters(Curve.Curve, Curve.G, Curve.N, Curve.H);
        return new ECPublicKeyParameters(Curve.Curve.DecodePoint(encodedPoint), domain);
    }

    /// <summary>Checks a DER ECDSA SHA-256 signature over the parts joined in order.</summary>
    public static bool VerifySignature(byte[][] dataParts, byte[] signature, AsymmetricKeyParameter publicKey)
    {
        try
        {
            ISigner signer = SignerUtilities.GetSigner("SHA-256withECDSA");
            signer.Init(false, publicKey);
            foreach (byte[] part in dataParts)
            {
                signer.BlockUpdate(part, 0, part.Length);
            }
            return signer.VerifySignature(signature);
        }
        catch (System.Exception)
        {
            return false;
        }
    }
}

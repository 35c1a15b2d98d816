namespace FidoMdsDb.Entity;

/// <summary>
/// One entry of the metadata statement's "attestationRootCertificates".
/// </summary>
public class AttestationRootCertificate
{
    public int Id { get; set; }

    public string Certificate { get; set; }
}

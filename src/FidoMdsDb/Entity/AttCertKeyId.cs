using System.ComponentModel.DataAnnotations.Schema;

namespace FidoMdsDb.Entity;

/// <summary>
/// One attestation certificate key identifier of a metadata TOC payload entry.
/// </summary>
public class AttCertKeyId
{
    public int Id { get; set; }

    [Column(TypeName = "char(40)")]
    public string Identifier { get; set; }
}

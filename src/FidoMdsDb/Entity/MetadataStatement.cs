/*
 * One metadata statement stored as a row: chosen fields as typed columns that queries can filter
 * on, the full statement text in Json, and two child lists of root certificates and algorithms,
 * with each item as its own row.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace FidoMdsDb.Entity;

/// <summary>
/// The metadata statement of a metadata TOC payload entry: its main fields, the whole statement
/// as JSON, and its root certificates and algorithms.
/// </summary>
public class MetadataStatement
{
    public int Id { get; set; }

    public string? LegalHeader { get; set; }

    [Column(TypeName = "char(9)")]
    public string? Aaid { get; set; }

    /// <summary>
    /// 36 characters hold an AAGUID in hyphenated GUID text, 32 hex digits plus 4 hyphens, kept as
    /// a string.
    /// </summary>
    [Column(TypeName = "char(36)")]
    public string? Aaguid { get; set; }

    [MaxLength(200)]
    public string Description { get; set; }

    public long AuthenticatorVersion { get; set; }

    [Column(TypeName = "varchar(16)")]
    public string ProtocolFamily { get; set; }

    public int Schema { get; set; }

    public bool? IsKeyRestricted { get; set; }

    public bool? IsFreshUserVerificationRequired { get; set; }

    public int? CryptoStrength { get; set; }

    public string? Icon { get; set; }

    public string? AuthenticatorGetInfoJson { get; set; }

    public string Json { get; set; }

    public virtual List<AttestationRootCertificate> AttestationRootCertificates { get; set; }

    public virtual List<AuthenticationAlgorithm> AuthenticationAlgorithms { get; set; }

    /// <summary>
    /// Both lists start empty, so a new statement can take Add calls before it is saved.
    /// </summary>
    public MetadataStatement()
    {
        AttestationRootCertificates = new List<AttestationRootCertificate>();
        AuthenticationAlgorithms = new List<AuthenticationAlgorithm>();
    }
}

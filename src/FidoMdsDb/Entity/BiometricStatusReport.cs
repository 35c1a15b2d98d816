/*
 * One biometricStatusReports item of a metadata entry. Newtonsoft reads it from the metadata JSON
 * by the JsonProperty names, and EF Core stores it as a row keyed by Id; JsonIgnore keeps Id out
 * of the JSON in both directions.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;

namespace FidoMdsDb.Entity;

/// <summary>
/// Value of metadata TOC payload entry field "biometricStatusReports".
/// </summary>
public class BiometricStatusReport
{
    [JsonIgnore]
    public int Id { get; set; }

    /// <summary>
    /// Not nullable, so an item that has no certLevel reads as 0.
    /// </summary>
    [JsonProperty("certLevel")]
    public int CertLevel { get; set; }

    [JsonProperty("modality")]
    [Column(TypeName = "varchar(32)")]
    public string Modality { get; set; }

    [JsonProperty("effectiveDate")]
    [Column(TypeName = "date")]
    public DateTime? EffectiveDate { get; set; }

    [JsonProperty("certificationDescriptor")]
    public string? CertificationDescriptor { get; set; }

    [JsonProperty("certificateNumber")]
    public string? CertificateNumber { get; set; }

    [JsonProperty("certificationPolicyVersion")]
    public string? CertificationPolicyVersion { get; set; }

    [JsonProperty("certificationRequirementsVersion")]
    public string? CertificationRequirementsVersion { get; set; }
}

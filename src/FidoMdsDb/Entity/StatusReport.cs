/*
 * One statusReports item of a metadata entry. Newtonsoft reads it from JSON under the JsonProperty
 * names, and EF Core stores it as a row keyed by Id, which never appears in the JSON.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;

namespace FidoMdsDb.Entity;

/// <summary>
/// Value of metadata TOC payload entry field "statusReports".
/// </summary>
public class StatusReport
{
    [JsonIgnore]
    public int Id { get; set; }

    [JsonProperty("status")]
    public string Status { get; set; }

    /// <summary>
    /// The date column keeps only the day part of the value.
    /// </summary>
    [JsonProperty("effectiveDate")]
    [Column(TypeName = "date")]
    public DateTime? EffectiveDate { get; set; }

    /// <summary>
    /// Nullable, so a report that has no authenticatorVersion keeps null rather than becoming 0.
    /// </summary>
    [JsonProperty("authenticatorVersion")]
    public long? AuthenticatorVersion { get; set; }

    [JsonProperty("certificate")]
    public string? Certificate { get; set; }

    [JsonProperty("url")]
    public string? Url { get; set; }

    [JsonProperty("certificationDescriptor")]
    public string? CertificationDescriptor { get; set; }

    [JsonProperty("certificateNumber")]
    public string? CertificateNumber { get; set; }

    [JsonProperty("certificationPolicyVersion")]
    public string? CertificationPolicyVersion { get; set; }

    [JsonProperty("certificationRequirementsVersion")]
    public string? CertificationRequirementsVersion { get; set; }
}

using System.Linq;
using FidoMdsDb.Context;
using FidoMdsDb.JSON;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace FidoMdsDb.Entity
{
    public class MetadataBlobPayloadEntry : JsonDbObject<MetadataBlobPayloadEntry>
    {
        /// <summary>
        /// A null aaguid throws here, before any query runs.
        /// </summary>
        public static MetadataBlobPayloadEntry? GetByAaguid(FidoMdsDbContext db, string aaguid)
        {
            // Stored values are expected in lower case; the column is char(36), exactly the length
            // of a hyphenated GUID string.
            var aaguidLower = aaguid.ToLower();
            // Returns the first match only; if the same AAGUID appears in several stored lists,
            // which entry comes back is not defined by this query.
            return db.MetadataBlobPayloadEntry.Where(mds => mds.Aaguid == aaguidLower).FirstOrDefault();
        }

        /// <summary>
        /// Database key only, excluded from JSON.
        /// </summary>
        [JsonIgnore]
        public int Id { get; set; }

        /// <summary>
        /// Value for metadata TOC payload entry field "aaid". If present, then this entry has no "aaguid" nor ”attestationCertificateKeyIdentifiers” fields.
        /// </summary>
        [JsonProperty("aaid")]
        [Column(TypeName = "char(9)")]
        public string? Aaid { get; set; }

        /// <summary>
        /// Value for metadata TOC payload entry field "aaguid". If present, then this entry has no "aaid" field.
        /// </summary>
        [JsonProperty("aaguid")]
        [Column(TypeName = "char(36)")]
        public string? Aaguid { get; set; }

        /// <summary>
        /// Value for metadata TOC payload entry field "attestationCertificateKeyIdentifiers"
        /// </summary>
        [JsonProperty("attestationCertificateKeyIdentifiers")]
        public virtual List<AttCertKeyId>? AttestationCertificateKeyIdentifiers { get; set; }
        /// <summary>
        /// metadata statement
        /// </summary>
        [JsonProperty("metadataStatement")]
        public virtual MetadataStatement? MetadataStatement { get; set; }
        /// <summary>
        /// Value for metadata TOC payload entry field "biometricStatusReports"
        /// </summary>
        [JsonProperty("biometricStatusReports")]
        public virtual List<BiometricStatusReport>? BiometricStatusReports { get; set; }
        /// <summary>
        /// Value for metadata TOC payload entry field "statusReports"
        /// </summary>
        [JsonProperty("statusReports")]
        public virtual List<StatusReport> StatusReports { get; set; }
        /// <summary>
        /// Value for metadata TOC payload entry field "timeOfLastStatusChange"
        /// </summary>
        [JsonProperty("timeOfLastStatusChange")]
        [Column(TypeName = "date")]
        public DateTime TimeOfLastStatusChange { get; set; }
        /// <summary>
        /// Value for metadata TOC payload entry field "rogueListURL"
        /// </summary>
        [JsonProperty("rogueListURL")]
        public string? RogueListUrl { get; set; }
        /// <summary>
        /// data taken from the url
        /// </summary>
        [JsonIgnore]
        public virtual List<RogueListEntry> RogueListEntries { get; set; }
        /// <summary>
        /// Value for metadata TOC payload entry field "rogueListHash"
        /// </summary>
        [JsonProperty("rogueListHash")]
        [MaxLength(1024)]
        public string? RogueListHash { get; set; }

        /// <summary>
        /// Collections start empty rather than null, so callers can add to them at once and JSON
        /// without these fields still yields empty lists.
        /// </summary>
        public MetadataBlobPayloadEntry()
        {
            AttestationCertificateKeyIdentifiers = new List<AttCertKeyId>();
            BiometricStatusReports = new List<BiometricStatusReport>();
            StatusReports = new List<StatusReport>();
            RogueListEntries = new List<RogueListEntry>();
        }
    }
}

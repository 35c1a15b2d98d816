using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using FidoMdsDb.Context;
using FidoMdsDb.JSON;
using Newtonsoft.Json;

namespace FidoMdsDb.Entity;

/// <summary>
/// blob
/// </summary>
public class MetadataBlobPayload : JsonDbObject<MetadataBlobPayload>
{
    public static bool NeedsUpdate(FidoMdsDbContext db)
    {
        var r = false;
        // Picks the highest serial number, the newest list stored; ordering by Id would miss a
        // list inserted out of sequence.
        var blob = db.MetadataBlobPayload.OrderBy(mdbPayload => mdbPayload.SerialNumber).LastOrDefault();

        if (blob == null)
            r = true;
        else
        {
            // Local time, compared against a date-only NextUpdate: a NextUpdate of the 10th counts
            // as passed from midnight of the 10th.
            var now = DateTime.Now;

            // Due only once the announced update date has passed, and then at most once per 24
            // hours, so repeated calls after that date do not all trigger a download.
            if (blob.NextUpdate < now && ( blob.LastChecked == null || blob.LastChecked < now.AddDays(-1) ) )
                r = true;

            if (r)
            {
                // Stamping LastChecked before the download starts is what throttles the next call,
                // even if the download later fails.
                blob.LastChecked = now;
                db.Update(blob);
                db.SaveChanges();
            }
        }

        return r;
    }

    /// <summary>
    /// Matches on serial number alone, so a list with a reused serial number is treated as already
    /// stored.
    /// </summary>
    public static bool AlreadyExists(FidoMdsDbContext db, MetadataBlobPayload metadataBlobPayload)
    {
        return db.MetadataBlobPayload.Any(mdbPayload => mdbPayload.SerialNumber == metadataBlobPayload.SerialNumber);
    }

    /// <summary>
    /// Database key only, kept out of the JSON so it never reaches the published format.
    /// </summary>
    [JsonIgnore]
    public int Id { get; set; }

    /// <summary>
    /// Value for metadata TOC payload field "legalHeader".
    /// </summary>
    [JsonProperty("legalHeader")]
    public string? LegalHeader { get; set; }

    /// <summary>
    /// Value for metadata TOC payload field "no". This serial number MUST be incremented by the FIDO Alliance whenever a new metadata TOC object is being put on the distribution point. This enables relying parties to easily determine whether they are already up to date.
    /// </summary>
    [JsonProperty("no")]
    public int SerialNumber { get; set; }

    /// <summary>
    /// Value for metadata TOC payload field "nextUpdate". This timestamp may be used by the relying party do determine when to fetch the next metadata TOC object.
    /// </summary>
    [JsonProperty("nextUpdate")]
    [Column(TypeName = "date")]
    public DateTime NextUpdate { get; set; }

    /// <summary>
    /// Local bookkeeping for NeedsUpdate, not part of the downloaded list.
    /// </summary>
    [JsonIgnore]
    public DateTime? LastChecked { get; set; }

    /// <summary>
    /// Value for metadata TOC payload field "entries".
    /// </summary>
    [JsonProperty("entries")]
    public virtual List<MetadataBlobPayloadEntry> Entries { get; set; }

    public MetadataBlobPayload()
    {
        Entries = new List<MetadataBlobPayloadEntry>();
    }
}

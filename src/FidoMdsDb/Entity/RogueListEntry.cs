using System;
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;

namespace FidoMdsDb.Entity;

/// <summary>
/// One entry of the rogue list found at an entry's "rogueListURL".
/// </summary>
public class RogueListEntry
{
    [JsonIgnore]
    public int Id { get; set; }

    [JsonProperty("sk")]
    public string SecretKey { get; set; }

    [JsonProperty("date")]
    [Column(TypeName = "date")]
    public DateTime EffectiveDate { get; set; }
}

/*
 * Pairs a partner number with a username for JSON exchange.
 */
using Newtonsoft.Json;

namespace QuariVo;

public class Partner
{
    [JsonProperty("partnerId")] public int PartnerId { get; set; }

    [JsonProperty("username")] public string Username { get; set; } = string.Empty;
}

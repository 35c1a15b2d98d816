/*
 * One registered security key as JSON: its handle, app id, name, version, state and display
 * status, plus its last update time.
 */
using System;
using Newtonsoft.Json;

namespace QuariVo;

public class U2FKeys
{
    [JsonProperty("id")] public int Id { get; set; }

    [JsonProperty("version")] public string Version { get; set; } = string.Empty;

    [JsonProperty("keyHandle")] public string KeyHandle { get; set; } = string.Empty;

    [JsonProperty("appId")] public string AppId { get; set; } = string.Empty;

    [JsonProperty("securityKeyName")] public string SecurityKeyName { get; set; } = string.Empty;

    [JsonProperty("lastUpdateDate")] public DateTime LastUpdateDate { get; set; }

    /// <summary>
    /// Formats the time with a 12-hour clock and an AM/PM designator, using the current culture.
    /// JsonIgnore keeps it out of the JSON.
    /// </summary>
    [JsonIgnore] public string LastUpdateDateFormatted => this.LastUpdateDate.ToString("MM/dd/yyyy hh:mm:ss tt");

    [JsonProperty("state")] public int State { get; set; }

    [JsonProperty("statusDisplay")] public string StatusDisplay { get; set; } = string.Empty;
}

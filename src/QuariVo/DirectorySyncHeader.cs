/*
 * Carries one directory-sync request: account credentials, a batch of users, a group, the Last
 * flag and optional token settings, with Type preset to directory_sync_start.
 */
using Newtonsoft.Json;

namespace QuariVo;

public class DirectorySyncHeader
{
    [JsonProperty("type")] public string Type { get; set; } = "directory_sync_start";

    [JsonProperty("spAccountLoginName")] public string AccountLoginName { get; set; }

    [JsonProperty("spAccountLoginKey")] public string AccountLoginKey { get; set; }

    /// <summary>
    /// False is the CLR default, so JsonSettings drops it from the output.
    /// </summary>
    [JsonProperty("last")] public bool Last { get; set; }

    [JsonProperty("adusers")] public DirectorySyncUser[] AdUsers { get; set; }

    [JsonProperty("group")] public int Group { get; set; }

    [JsonProperty("CreateToken")] public bool CreateToken { get; set; }

    [JsonProperty("TokenSettings")] public DirectorySyncHeaderToken TokenSettings { get; set; }
}

/*
 * One directory user in a sync batch, with C# names mapped to the capitalized keys of the sync
 * payload, such as GivenName to FirstName and MobileNumber to CellPhone.
 */
using Newtonsoft.Json;

namespace QuariVo;

public class DirectorySyncUser
{
    [JsonProperty("Status")] public short Status { get; set; }

    [JsonProperty("LoginName")] public string Username { get; set; } = string.Empty;

    [JsonProperty("FirstName")] public string GivenName { get; set; } = string.Empty;

    [JsonProperty("LastName")] public string SirName { get; set; } = string.Empty;

    [JsonProperty("Email")] public string Email { get; set; } = string.Empty;

    [JsonProperty("CellPhone")] public string MobileNumber { get; set; } = string.Empty;

    [JsonProperty("AdditionalStatusInfo")] public string AdditionalStatusInfo { get; set; } = string.Empty;

    /// <summary>
    /// Nullable, so null can mean unknown; it starts as true.
    /// </summary>
    [JsonProperty("Enabled")] public bool? Enabled { get; set; } = true;
}

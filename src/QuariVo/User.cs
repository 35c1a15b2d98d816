/*
 * One user account as JSON, with its devices nested as Device objects, login and status fields,
 * and directory fields for domain and distinguished name. Several C# names differ from their keys,
 * such as LoginName to username and CellPhone to mobile.
 */
using System;
using Newtonsoft.Json;

namespace QuariVo;

public class User
{
    [JsonProperty("username")] public string LoginName { get; set; } = string.Empty;

    [JsonProperty("firstName")] public string FirstName { get; set; } = string.Empty;

    [JsonProperty("lastName")] public string LastName { get; set; } = string.Empty;

    [JsonProperty("email")] public string Email { get; set; } = string.Empty;

    [JsonProperty("mobile")] public string CellPhone { get; set; } = string.Empty;

    [JsonProperty("userStatus")] public short Status { get; set; }

    [JsonProperty("additionalStatusInfo")] public string AdditionalStatusInfo { get; set; } = string.Empty;

    /// <summary>
    /// There is no attribute here, so this travels under its own name. The starting value is -1,
    /// and unlike 0 it is still written under JsonSettings.
    /// </summary>
    public int PartnerId { get; set; } = -1;

    public string TimeZone { get; set; } = string.Empty;

    [JsonProperty("enabled")] public bool? Enabled { get; set; } = true;

    [JsonProperty("lastLogin")] public DateTime? LastLogin { get; set; }

    [JsonProperty("Devices")] public Device[] Devices { get; set; } = new Device[0];

    [JsonProperty("pw")] public bool PasswordReset { get; set; }

    [JsonProperty("bypassMFA")] public bool BypassMFA { get; set; }

    [JsonProperty("domain")] public string Domain { get; set; } = string.Empty;

    [JsonProperty("distinguishedName")] public string DistinguishedName { get; set; } = string.Empty;
}

/*
 * Holds one authentication device as the JSON model, with Newtonsoft attributes mapping each
 * property to its wire key. Several properties are aliases that read and write another property's
 * value. The DeviceOTP and DeviceStatus aliases are JsonIgnore, so each of their values is written
 * once, under the key of the property it aliases.
 */
using System;
using Newtonsoft.Json;

namespace QuariVo;

public class Device
{
    [JsonProperty("id")] public int Id { get; set; }
    [JsonProperty("deviceId")] public string DeviceId { get; set; } = string.Empty;
    [JsonProperty("serialNumber")] public string SerialNumber { get; set; } = string.Empty;
    [JsonProperty("psn")] public string PrintedSerialNumber { get; set; } = string.Empty;
    [JsonProperty("deviceType")] public short DeviceType { get; set; }
    [JsonProperty("deviceTypeName")] public string DeviceTypeName { get; set; } = string.Empty;
    /// <summary>
    /// False is the CLR default, so this key sets DefaultValueHandling.Include to be written and read either way.
    /// </summary>
    [JsonProperty("isEnabled", DefaultValueHandling = DefaultValueHandling.Include)] public bool IsEnabled { get; set; } = true;
    [JsonProperty("assignedUsername")] public string AssignedUsername { get; set; } = string.Empty;
    /// <summary>
    /// The starting values 3, 1 and 6 here and below stay in place when the JSON omits the key.
    /// Under JsonSettings, which ignores CLR defaults, a present 0 is also skipped on read, so
    /// otpLength 0 still yields 6.
    /// </summary>
    [JsonProperty("authenticationWindow")] public int AuthenticationWindow { get; set; } = 3;
    [JsonProperty("driftTolerance")] public int DriftTolerance { get; set; } = 1;
    [JsonProperty("lastUsed")] public DateTime? LastUsed { get; set; }
    [JsonProperty("otpType")] public int OtpType { get; set; }
    [JsonProperty("qrCodeUrl")] public string QrCodeUrl { get; set; } = string.Empty;
    [JsonProperty("secretKey")] public string SecretKey { get; set; } = string.Empty;
    [JsonProperty("otpLength")] public int OtpLength { get; set; } = 6;
    [JsonProperty("deviceStatus")] public short Status { get; set; }
    [JsonProperty("activationStatus")] public short ActivationStatus { get; set; }
    [JsonProperty("tokenID")] public string TokenID { get; set; } = string.Empty;
    [JsonProperty("tokenAlias")] public string TokenAlias { get; set; } = string.Empty;
    [JsonProperty("email")] public string Email { get; set; } = string.Empty;
    /// <summary>
    /// The device's user, as the server's find calls store it in AssignedUsername.
    /// </summary>
    [JsonProperty("username")] public string Username { get => AssignedUsername; set => AssignedUsername = value; }
    /// <summary>
    /// These three are aliases of OtpType, OtpLength and Status under other names; JsonIgnore keeps
    /// them from adding duplicate keys.
    /// </summary>
    [JsonIgnore] public int DeviceOTPType { get => OtpType; set => OtpType = value; }
    [JsonIgnore] public int DeviceOTPLength { get => OtpLength; set => OtpLength = value; }
    [JsonIgnore] public short DeviceStatus { get => Status; set => Status = value; }
    [JsonProperty("partnerId")] public int PartnerId { get; set; }
}

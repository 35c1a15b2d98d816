/*
 * Request bodies for the AuthServer REST calls, written by Newtonsoft under the short names in
 * their JsonProperty attributes. The three validate requests inherit type and the partner
 * credentials from RestJsonRequestBase and fill every field in their constructors.
 * FindDeviceRequestObject stands alone and takes the type of each field as a type parameter.
 */
using Newtonsoft.Json;

namespace QuariVo
{
    /// <summary>
    /// Base of the AuthServer REST requests: the operation goes as type, the partner's API
    /// credentials as spAccountLoginName / spAccountLoginKey (left out when null, i.e. when they
    /// travel in the HTTP header).
    /// </summary>
    public abstract class RestJsonRequestBase
    {
        [JsonProperty("type")] public string Type { get; set; }
        [JsonProperty("spAccountLoginName")] public string AccountLoginName { get; set; }
        [JsonProperty("spAccountLoginKey")] public string AccountLoginKey { get; set; }
    }

    /// <summary>The base of the REST clients.</summary>
    public abstract class RestApi
    {
    }

    public class ValidateUserRequestObject : RestJsonRequestBase
    {
        [JsonProperty("username")] public string Username { get; set; }
        /// <summary>
        /// Sent as pw. Several JSON names here differ from the property names, so match the wire
        /// format by the attribute, not by the property.
        /// </summary>
        [JsonProperty("pw")] public string Password { get; set; }

        public ValidateUserRequestObject(string type, string username, string password, string loginName, string loginKey)
        {
            Type = type;
            Username = username;
            Password = password;
            AccountLoginName = loginName;
            AccountLoginKey = loginKey;
        }
    }

    public class ValidateOtpOathRequestObject : RestJsonRequestBase
    {
        [JsonProperty("username")] public string Username { get; set; }
        [JsonProperty("otp")] public string Otp { get; set; }
        /// <summary>
        /// psn names the token by its printed serial number alongside the user.
        /// </summary>
        [JsonProperty("psn")] public string PrintedSerialNumber { get; set; }

        public ValidateOtpOathRequestObject(string type, string username, string otp, string printedSerialNumber, string loginName, string loginKey)
        {
            Type = type;
            Username = username;
            Otp = otp;
            PrintedSerialNumber = printedSerialNumber;
            AccountLoginName = loginName;
            AccountLoginKey = loginKey;
        }
    }

    public class ValidateOtpPinModeRequestObject : RestJsonRequestBase
    {
        [JsonProperty("username")] public string Username { get; set; }
        [JsonProperty("otp")] public string Otp { get; set; }
        [JsonProperty("pin")] public string Pin { get; set; }
        [JsonProperty("psn")] public string PrintedSerialNumber { get; set; }

        /// <summary>
        /// Unlike the other constructors, this one takes the credentials before the user fields,
        /// and pin and psn default to null. Positional arguments must follow this order.
        /// </summary>
        public ValidateOtpPinModeRequestObject(string type, string loginName, string loginKey, string username, string otp, string pin = null, string printedSerialNumber = null)
        {
            Type = type;
            AccountLoginName = loginName;
            AccountLoginKey = loginKey;
            Username = username;
            Otp = otp;
            Pin = pin;
            PrintedSerialNumber = printedSerialNumber;
        }
    }

    /// <summary>find_device request: type, credentials, printed serial number and token id.</summary>
    public class FindDeviceRequestObject<TType, TName, TKey, TPsn, TTokenId>
    {
        /// <summary>
        /// Get-only and set once in the constructor; Newtonsoft writes get-only properties like any
        /// other.
        /// </summary>
        [JsonProperty("type")] public TType Type { get; }
        [JsonProperty("spAccountLoginName")] public TName AccountLoginName { get; }
        [JsonProperty("spAccountLoginKey")] public TKey AccountLoginKey { get; }
        [JsonProperty("psn")] public TPsn PrintedSerialNumber { get; }
        [JsonProperty("tokenID")] public TTokenId TokenId { get; }

        /// <summary>
        /// Each argument keeps its own type in the JSON. With TTokenId as int, a token id of 42
        /// goes out as "tokenID": 42, a number, where a string type would send "42".
        /// </summary>
        public FindDeviceRequestObject(TType type, TName accountLoginName, TKey accountLoginKey, TPsn printedSerialNumber, TTokenId tokenId)
        {
            Type = type;
            AccountLoginName = accountLoginName;
            AccountLoginKey = accountLoginKey;
            PrintedSerialNumber = printedSerialNumber;
            TokenId = tokenId;
        }
    }
}

/*
 * Holds the short form of one device for a user's device list: printed serial number, type, OTP
 * type, status and token id. Unlike the extended device reply, it does not derive from
 * server_response, so it has no type key of its own.
 */
using Newtonsoft.Json;
using VelraVio.Fido;

namespace VelraVio.server.Models
{
    public class FindUserDeviceListResponse
    {
        [JsonProperty("deviceStatus", DefaultValueHandling = DefaultValueHandling.Include)]
        public short DeviceStatus { get; }

        [JsonProperty("deviceType", DefaultValueHandling = DefaultValueHandling.Include)]
        public short DeviceType { get; }

        [JsonProperty("otpType", DefaultValueHandling = DefaultValueHandling.Include)]
        public int OtpType { get; }

        [JsonProperty("psn", DefaultValueHandling = DefaultValueHandling.Include)]
        public string PrintedSerialNumber { get; }

        [JsonProperty("tokenID", DefaultValueHandling = DefaultValueHandling.Include)]
        public string TokenId { get; }

        /// <summary>
        /// Arguments begin with the printed serial number and end with the token id, which is not
        /// the order of the properties.
        /// </summary>
        public FindUserDeviceListResponse(string printedSerialNumber, short deviceType, int otpType, short deviceStatus, string tokenId)
        {
            PrintedSerialNumber = printedSerialNumber;
            DeviceType = deviceType;
            OtpType = otpType;
            DeviceStatus = deviceStatus;
            TokenId = tokenId;
        }
    }
}

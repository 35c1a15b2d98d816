/*
 * Describes one device in detail for a JSON reply: its type, OTP settings, status flags, the user
 * it is assigned to, and its identifiers. All values are set once through the constructor and are
 * read-only afterwards. Every key is written even when it holds a default value. FindUserResponse
 * embeds an array of these under its "Devices" key.
 */
using Newtonsoft.Json;
using VelraVio.Fido;

namespace VelraVio.server.Models
{
    public class FindDeviceExtendedResponse : server_response
    {
        [JsonProperty("activationStatus", DefaultValueHandling = DefaultValueHandling.Include)]
        public int ActivationStatus { get; }

        [JsonProperty("assigned", DefaultValueHandling = DefaultValueHandling.Include)]
        public int Assigned { get; }

        [JsonProperty("assignedToID", DefaultValueHandling = DefaultValueHandling.Include)]
        public int AssignedToId { get; }

        [JsonProperty("deviceStatus", DefaultValueHandling = DefaultValueHandling.Include)]
        public int DeviceStatus { get; }

        [JsonProperty("deviceType", DefaultValueHandling = DefaultValueHandling.Include)]
        public short DeviceType { get; }

        [JsonProperty("email", DefaultValueHandling = DefaultValueHandling.Include)]
        public string Email { get; }

        [JsonProperty("otpLength", DefaultValueHandling = DefaultValueHandling.Include)]
        public int OtpLength { get; }

        [JsonProperty("otpType", DefaultValueHandling = DefaultValueHandling.Include)]
        public int OtpType { get; }

        /// <summary>
        /// The printed serial number is emitted under the short key "psn".
        /// </summary>
        [JsonProperty("psn", DefaultValueHandling = DefaultValueHandling.Include)]
        public string PrintedSerialNumber { get; }

        [JsonProperty("tokenAlias", DefaultValueHandling = DefaultValueHandling.Include)]
        public string TokenAlias { get; }

        [JsonProperty("tokenID", DefaultValueHandling = DefaultValueHandling.Include)]
        public string TokenId { get; }

        [JsonProperty("username", DefaultValueHandling = DefaultValueHandling.Include)]
        public string Username { get; }

        /// <summary>
        /// The parameter order differs from the property order, so positional arguments must follow
        /// this list exactly. It starts with deviceType, otpType and otpLength and ends with the
        /// identifying strings, provisioned and type.
        /// </summary>
        public FindDeviceExtendedResponse(
            short deviceType,
            int otpType,
            int otpLength,
            short assignedStatus,
            short deviceStatus,
            int assignedToId,
            string username,
            string email,
            string tokenId,
            string printedSerialNumber,
            string tokenAlias,
            short provisioned,
            string type) : base(type)
        {
            DeviceType = deviceType;
            OtpType = otpType;
            DeviceStatus = deviceStatus;
            // The short assignedStatus is widened into the int Assigned property, which the JSON
            // carries as "assigned".
            Assigned = assignedStatus;
            AssignedToId = assignedToId;
            Username = username;
            Email = email;
            TokenId = tokenId;
            PrintedSerialNumber = printedSerialNumber;
            // The provisioned argument is what the reply exposes as "activationStatus"; no
            // separate provisioned key is written.
            ActivationStatus = provisioned;
            OtpLength = otpLength;
            TokenAlias = tokenAlias;
        }
    }
}

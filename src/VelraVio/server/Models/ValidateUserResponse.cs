/*
 * Reports a user's status and role with the list of their devices. The device list is always
 * serialized as an array, empty when none are given.
 */
namespace VelraVio.server.Models
{
    using Newtonsoft.Json;

    public class ValidateUserResponse : VelraVio.Fido.server_response
    {
        #region Properties

        [JsonProperty("userRole", DefaultValueHandling = DefaultValueHandling.Include)]
        public int UserRole { get; }
        [JsonProperty("userStatus", DefaultValueHandling = DefaultValueHandling.Include)]
        public int UserStatus { get; }
        [JsonProperty("devices", DefaultValueHandling = DefaultValueHandling.Include)]
        public FindUserDeviceListResponse[] Devices { get; } = new FindUserDeviceListResponse[] { };

        #endregion

        #region Public Constructors

        public ValidateUserResponse(int userStatus,
                                    int userRole,
                                    string type,
                                    FindUserDeviceListResponse[] devices = null) : base(type)
        {
            UserStatus = userStatus;
            UserRole = userRole;
            // A null device list becomes an empty array, so clients get "devices": [] rather than
            // null.
            Devices = devices ?? new FindUserDeviceListResponse[] { };
        }

        #endregion
    }
}

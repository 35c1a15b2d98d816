/*
 * Returns a user's profile, status, role and flags, plus the devices assigned to that user, as one
 * JSON reply. The constructor converts the MFA bypass flag and the role enum into the text forms
 * the reply uses. It also leaves Devices non-null whatever is passed.
 */
using Newtonsoft.Json;
using VelraVio.Fido;
using SyleLioClassLib.Enums;

namespace VelraVio.server.Models
{
    public class FindUserResponse : server_response
    {
        /// <summary>
        /// This is serialized as the string "1" or "0", not as a JSON boolean, while "vip" stays a
        /// true boolean.
        /// </summary>
        [JsonProperty("bypassMFA", DefaultValueHandling = DefaultValueHandling.Include)]
        public string BypassMFA { get; }

        [JsonProperty("email", DefaultValueHandling = DefaultValueHandling.Include)]
        public string Email { get; }

        [JsonProperty("firstName", DefaultValueHandling = DefaultValueHandling.Include)]
        public string FirstName { get; }

        [JsonProperty("lastName", DefaultValueHandling = DefaultValueHandling.Include)]
        public string LastName { get; }

        [JsonProperty("mobile", DefaultValueHandling = DefaultValueHandling.Include)]
        public string Mobile { get; }

        [JsonProperty("pw", DefaultValueHandling = DefaultValueHandling.Include)]
        public string Password { get; }

        [JsonProperty("username", DefaultValueHandling = DefaultValueHandling.Include)]
        public string Username { get; }

        [JsonProperty("userStatus", DefaultValueHandling = DefaultValueHandling.Include)]
        public int UserStatus { get; }

        [JsonProperty("role", DefaultValueHandling = DefaultValueHandling.Include)]
        public string role { get; }

        [JsonProperty("vip", DefaultValueHandling = DefaultValueHandling.Include)]
        public bool VIP { get; }

        /// <summary>
        /// This is a public field rather than a property, and its key is the capitalized "Devices",
        /// unlike the camel-case keys around it.
        /// </summary>
        [JsonProperty("Devices", DefaultValueHandling = DefaultValueHandling.Include)]
        public FindDeviceExtendedResponse[] Devices = new FindDeviceExtendedResponse[0];

        public FindUserResponse(
            int userStatus,
            string username,
            string password,
            string firstName,
            string lastName,
            string mobile,
            string email,
            bool bypassMFA,
            bool vip,
            AdminRoleEnum role,
            string type,
            FindDeviceExtendedResponse[] devices = null) : base(type)
        {
            UserStatus = userStatus;
            Username = username;
            Password = password;
            FirstName = firstName;
            LastName = lastName;
            Mobile = mobile;
            Email = email;
            // For example, bypassMFA true gives "bypassMFA": "1", and false gives "0".
            BypassMFA = bypassMFA ? "1" : "0";
            VIP = vip;
            // The enum's name is written, so the reply carries the role as text rather than as its
            // number.
            this.role = role.ToString();

            // When no devices are passed, an empty array is stored, so the reply shows "Devices":
            // [] instead of null.
            Devices = devices ?? new FindDeviceExtendedResponse[0];
        }
    }
}

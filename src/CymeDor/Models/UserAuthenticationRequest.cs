/*
 * Username and password pair bound from the JSON keys "username" and "password"; no validation
 * attributes are declared.
 */
using Newtonsoft.Json;

namespace CymeDor.Models
{
    public class UserAuthenticationRequest
    {
        [JsonProperty("username")]
        public string Username
        {
            get;
            set;
        }


        [JsonProperty("password")]
        public string Password
        {
            get;
            set;
        }
    }
}

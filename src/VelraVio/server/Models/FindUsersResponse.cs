/*
 * Wraps an array of username and id entries. Passing null replaces the empty-array default, so
 * "users" is then written as null.
 */
using Newtonsoft.Json;
using VelraVio.Fido;

namespace VelraVio.server.Models
{
    public class FindUsersResponse : server_response
    {
        [JsonProperty("users", DefaultValueHandling = DefaultValueHandling.Include)]
        public FindUsersListResponse[] Users = new FindUsersListResponse[0];

        public FindUsersResponse(FindUsersListResponse[] users, string type) : base(type)
        {
            Users = users;
        }
    }
}

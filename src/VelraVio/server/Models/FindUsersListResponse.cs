/*
 * Pairs a username with its numeric id for the entries of a user search reply. The -1 initializer
 * is always overwritten by the constructor's id.
 */
using Newtonsoft.Json;


namespace VelraVio.server.Models
{
    public class FindUsersListResponse
    {
        [JsonProperty("username", DefaultValueHandling = DefaultValueHandling.Include)]
        public string Username { get; }

        [JsonProperty("id", DefaultValueHandling = DefaultValueHandling.Include)]
        public int Id { get; } = -1;

        public FindUsersListResponse(string username, int id)
        {
            Username = username;
            Id = id;
        }
    }
}

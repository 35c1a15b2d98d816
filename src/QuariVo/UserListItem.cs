/*
 * A user id and login name; the name's JSON key contains a space.
 */
using Newtonsoft.Json;

namespace QuariVo;

public class UserListItem
{
    [JsonProperty("Id")] public int Id { get; set; }

    [JsonProperty("Login Name")] public string LoginName { get; set; } = string.Empty;
}

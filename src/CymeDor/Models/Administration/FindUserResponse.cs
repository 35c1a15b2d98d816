/*
 * Shapes a user search result: FindUsers holds the matched users, each with contact details,
 * status and assigned tokens.
 */
namespace CymeDor.Models.Administration;

public class FindUsers
{
    public List<FindUserResponse> Users { get; set; }
}

public class FindUserResponse
{
    public string Username { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string Email { get; set; }
    public string Mobile { get; set; }

    /// <summary>1 when the user is disabled.</summary>
    public int UserStatus { get; set; }

    public List<UserTokens> Tokens { get; set; }
}

public class UserTokens
{
    public string Psn { get; set; }
    public short DeviceStatus { get; set; }
    public int OtpType { get; set; }
    public short DeviceType { get; set; }
}

/*
 * Carries a new user's login, contact and role details, with an optional tenant, SSO identity and
 * group, and creation requests for the user's tokens.
 */
namespace CymeDor.Models.Administration;

public class UserCreateRequest
{
    /// <summary>Only a super admin may name another tenant.</summary>
    public string? PartnerDomain { get; set; }
    public string Username { get; set; }
    public string Password { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string Email { get; set; }
    public string MobileNumber { get; set; }
    public string Role { get; set; }
    public string? SsoIdentity { get; set; }
    public string? GroupName { get; set; }
    public List<TokenCreateRequest>? Tokens { get; set; }
}

namespace CymeDor.Models.Administration;

public class UserUpdateRequest
{
    public string? PartnerDomain { get; set; }
    public string Username { get; set; }
    public string? Password { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? Email { get; set; }
    public string? Mobile { get; set; }

    /// <summary>True disables the user, false enables it; null leaves it.</summary>
    public bool? UserStatus { get; set; }
}

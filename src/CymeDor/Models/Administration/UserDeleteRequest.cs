namespace CymeDor.Models.Administration;

public class UserDeleteRequest
{
    public string? PartnerDomain { get; set; }
    public string? Username { get; set; }

    /// <summary>Also delete the user's tokens and records.</summary>
    public bool RemoveRelated { get; set; }
}

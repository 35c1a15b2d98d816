namespace CymeDor.Models.Administration;

public class TokenAssignUnassignRequest
{
    public string? PartnerDomain { get; set; }
    public string Username { get; set; }
    public string PSN { get; set; }

    /// <summary>Assign even when the token belongs to another user.</summary>
    public bool Force { get; set; }
}

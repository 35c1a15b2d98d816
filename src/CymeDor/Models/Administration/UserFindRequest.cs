namespace CymeDor.Models.Administration;

public class UserFindRequest
{
    /// <summary>A user name or e-mail; list also takes '%' wildcards.</summary>
    public string? QueryFilter { get; set; }

    /// <summary>"username" (default) or "email".</summary>
    public string? QueryFilterBy { get; set; } = "username";
}

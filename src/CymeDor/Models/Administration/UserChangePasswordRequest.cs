using SolvoVex.Constant;

namespace CymeDor.Models.Administration;

public class UserChangePasswordRequest
{
    public string? PartnerDomain { get; set; }
    public string Username { get; set; }
    public string? Password { get; set; }

    /// <summary>The directory holding the password; only the product's own is changed here.</summary>
    public string Directory { get; set; } = AuthenticationDirectory.SyleLioID.ToString();

    public string? FromEmailAddress { get; set; }
    public string? FromEmailName { get; set; }
    public string? EmailSubject { get; set; }
    public string? EmailBody { get; set; }
    public bool Html { get; set; }
}

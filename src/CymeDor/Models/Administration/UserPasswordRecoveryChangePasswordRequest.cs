namespace CymeDor.Models.Administration;

public class UserPasswordRecoveryChangePasswordRequest
{
    public string? PartnerDomain { get; set; }
    public string Username { get; set; }
    public string? Password { get; set; }
    public string PasswordRecoveryToken { get; set; }

    /// <summary>The signature of the recovery token and its expiry sent with the recovery link.</summary>
    public string PasswordRecoveryTokenHash { get; set; }

    public string? FromEmailAddress { get; set; }
    public string? FromEmailName { get; set; }
    public string? EmailSubject { get; set; }
    public string? EmailBody { get; set; }
    public bool Html { get; set; }
}

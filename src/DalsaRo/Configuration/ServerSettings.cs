namespace DalsaRo.Configuration;

/// <summary>
/// The "AppSettings:Server" section.
/// </summary>
public class ServerSettings
{
    /// <summary>A user may sign in with the SSO name of one of their sessions.</summary>
    public bool AllowLoginSsoName { get; set; }

    /// <summary>A user may sign in with their e-mail address.</summary>
    public bool AllowEmailAsAccountAlias { get; set; }

    public string PushServerEndPoint { get; set; }
    public bool StrictProvisioningOtp { get; set; }
    public bool ServerEnforceMobileTokenProvisioningExpiration { get; set; }
    public string MobileProvisioningIssuer { get; set; }

    public bool IsValid()
    {
        return true;
    }
}

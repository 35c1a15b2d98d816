/*
 * Holds the application's configuration sections plus a few VPN PIN and status flags. Each section
 * starts as an empty object, so a section missing from configuration is never null. IsValid
 * accepts the whole only when every section's own check passes.
 */
namespace DalsaRo.Configuration;

public class AppSettings : IAppSettings
{
    public KeyManagementSettings KeyManagement { get; set; } = new();
    public EmailSettings Email { get; set; } = new();
    public FidoSettings FIDO { get; set; } = new();
    public OtpSettings OTP { get; set; } = new();
    public JwtSettings JWT { get; set; } = new();
    public ServerSettings Server { get; set; } = new();
    public Authorization Authorization { get; set; } = new();
    /// <summary>
    /// Has no initializer, so this stays null unless configuration sets it.
    /// </summary>
    public string SingleTenantDomainName { get; set; }
    public MfaServerLicenseSettings MfaServerLicense { get; set; } = new();

    public bool AllowVpnPinReset { get; set; }

    public int AllowedVpnPinResetPinLength { get; set; }

    public bool AllowVpnPinAlpha { get; set; }

    public bool ShowStatusDetails { get; set; }

    /// <summary>
    /// The &amp;&amp; chain stops at the first section that fails, so later sections are not
    /// checked.
    /// </summary>
    public bool IsValid()
    {
        return KeyManagement.IsValid() && FIDO.IsValid() && Email.Isvalid() && OTP.IsValid() && JWT.IsValid() &&
               MfaServerLicense.IsValid()
               && Server.IsValid() && Authorization.IsValid();
    }
}

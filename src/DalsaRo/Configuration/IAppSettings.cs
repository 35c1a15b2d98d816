/*
 * Describes application configuration. It has grouped settings objects for key management, email,
 * FIDO, OTP, JWT, server, authorization and license, plus flat tenant-domain, VPN PIN and
 * status-detail options. A bool IsValid method goes with them.
 */
namespace DalsaRo.Configuration;

public interface IAppSettings
{
    public KeyManagementSettings KeyManagement { get; set; }
    public EmailSettings Email { get; set; }
    public FidoSettings FIDO { get; set; }
    public OtpSettings OTP { get; set; }
    public string SingleTenantDomainName { get; set; }
    public JwtSettings JWT { get; set; }
    public bool AllowVpnPinReset { get; set; }
    public int AllowedVpnPinResetPinLength { get; set; }
    public bool AllowVpnPinAlpha { get; set; }
    public ServerSettings Server { get; set; }
    public Authorization Authorization { get; set; }
    public MfaServerLicenseSettings MfaServerLicense { get; set; }
    bool ShowStatusDetails { get; set; }
    bool IsValid();
}

namespace CymeDor.Constants;

/// <summary>The OATH families a push OTP token may be (Device.OtpType values of SolvoVex.Constant.OtpType).</summary>
public enum OtpAuthenticationType
{
    HOTP = (int)SolvoVex.Constant.OtpType.Event,
    TOTP = (int)SolvoVex.Constant.OtpType.Time
}

/// <summary>PartnerUserAudit.Severity of push events.</summary>
public static class AuditSeverity
{
    public const short Info = Severity.Info;
    public const short Notice = Severity.Warning;
    public const short Error = Severity.Error;
}

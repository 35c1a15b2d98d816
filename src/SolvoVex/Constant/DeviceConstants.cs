namespace SolvoVex.Constant;

/// <summary>
/// The stored Device.Status values (TokenStatus numbers).
/// </summary>
public static class DeviceEnabledStatus
{
    public const short New = (short)TokenStatus.New;
    public const short Enabled = (short)TokenStatus.Enabled;
    public const short Disabled = (short)TokenStatus.Disabled;
}

/// <summary>
/// The Device.DeviceType values the FIDO and push queries look for.
/// </summary>
public enum KnownDeviceType
{
    MOBILE = DeviceType.SyleLioAuthenticatorMobile,
    MOBILE_FIDO2_APP = DeviceType.Fido
}

/// <summary>
/// Bits of Device.MobileUsageFlags.
/// </summary>
[Flags]
public enum MobileUsageFlags
{
    Oath = 1,
    Push = 2,
    RequireCredentials = 64, // the portal's REQUIRE_CREDENTIALS; 4 is 011's OfflineAllowed, the 008 doors' default
    PushFido = 256,
    FidoGlobal = 512
}

public enum KnownDeviceMobileUsageFlags
{
    SUPPORTS_AUTHENTICATION_TRANSACTION_PUSH = MobileUsageFlags.FidoGlobal
}

/// <summary>
/// The names of the usage bits set in a token's MobileUsageFlags.
/// </summary>
public class MobileUsage
{
    private readonly MobileUsageFlags _flags;

    public MobileUsage(int flags)
    {
        _flags = (MobileUsageFlags)flags;
    }

    public List<string> FlagsList()
    {
        return Enum.GetValues<MobileUsageFlags>().Where(flag => _flags.HasFlag(flag)).Select(flag => flag.ToString()).ToList();
    }

    public bool HasOath() => _flags.HasFlag(MobileUsageFlags.Oath);

    public bool IsPushCapable() => _flags.HasFlag(MobileUsageFlags.Push);

    public bool HasPushFido() => _flags.HasFlag(MobileUsageFlags.PushFido);

    public bool RequireCredentials() => _flags.HasFlag(MobileUsageFlags.RequireCredentials);
}

/// <summary>
/// MobilePushNotification.PushType values.
/// </summary>
public enum PushTypes
{
    PushApns = PushType.APNS,
    PushFcm = PushType.FCM
}

/// <summary>
/// Partner.SmsGatewayProvider values.
/// </summary>
public enum SmsGatewayProvider
{
    None = SmsProvider.None,
    CellTrust = SmsProvider.CellTrust,
    Twilio = SmsProvider.Twilio
}

public static class OtpTypeUtil
{
    public static bool IsValueHotpType(int otpType)
    {
        return (OtpType)otpType is OtpType.Event or OtpType.Event256 or OtpType.Event512 or OtpType.DynamicCvcEvent
            or OtpType.DynamicCvcEvent256 or OtpType.DynamicCvcEvent512 or OtpType.OffLine;
    }

    public static bool IsValueTotpType(int otpType)
    {
        return (OtpType)otpType is OtpType.Time or OtpType.TimeAndPasssword or OtpType.Time256 or OtpType.Time512
            or OtpType.DynamicCvcTime or OtpType.DynamicCvcTimeAndPasssword or OtpType.DynamicCvcTime256 or OtpType.DynamicCvcTime512;
    }

    public static bool IsValueFidoType(int otpType)
    {
        return (OtpType)otpType is OtpType.FIDOU2F or OtpType.FIDOUAF or OtpType.FIDO_20
            || Enum.IsDefined(typeof(TokenFidoType), otpType);
    }
}

public static class OtpTypeExtension
{
    /// <summary>
    /// A code can be sent (by e-mail or voice) for OATH and one-way OTP types, not for FIDO ones.
    /// </summary>
    public static bool IsValidOtpType(OtpType otpType)
    {
        return Enum.IsDefined(otpType) && !OtpTypeUtil.IsValueFidoType((int)otpType);
    }
}

public static class DeviceTypeUtil
{
    public static bool IsValueSoftToken(short deviceType)
    {
        return (DeviceType)deviceType is DeviceType.Desktop or DeviceType.GoogleAuthenticator or DeviceType.SyleLioAuthenticatorMobile;
    }
}

public static class SendPushMessageDeliveryMethodUtil
{
    /// <summary>The delivery method of its name (any case), or null.</summary>
    public static PushDeliveryMethod? ConvertToEnum(string deliveryMethod)
    {
        return Enum.TryParse(deliveryMethod, true, out PushDeliveryMethod method) && Enum.IsDefined(method) ? method : null;
    }

    /// <summary>
    /// The name of the push delivery method stored (as its number) in PartnerUser.PushTokenType.
    /// </summary>
    public static string ConvertToString(string pushTokenType)
    {
        return int.TryParse(pushTokenType, out var method) && Enum.IsDefined(typeof(PushDeliveryMethod), method)
            ? ((PushDeliveryMethod)method).ToString()
            : pushTokenType;
    }
}

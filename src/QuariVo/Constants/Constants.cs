namespace QuariVo.Constants
{
    /// <summary>
    /// Directory the users of a partner sign in against; the number travels as authentication_directory.
    /// None (the default directory of the tenant) is the same value as SyleLio and SyleLioLDAP.
    /// </summary>
    public enum AuthenticationDirectory
    {
        UNKNOWN = -1,
        None = 0,
        SyleLio = 0,
        SyleLioLDAP = 0,
        Intraa = 0,
        ActiveDirectory = 1,
        AD = 1,
        ActiveDirectoryAzure = 2,
        AzureAD = 2,
        ActiveDirectoryLDAP = 3,
        Ldap = 3
    }

    /// <summary>Administrator role numbers the server returns as userRole.</summary>
    public enum AdminRoleEnum
    {
        None = 0,
        Administrator = 1
    }

    /// <summary>Device types as the server stores them.</summary>
    public enum DeviceTypes : short
    {
        FOB = 0,
        HARD_TOKEN = 0,
        Desktop = 1,
        SOFT_TOKEN = 1,
        SURKEY = 2,
        PUSH_SOFT_TOKEN = 3,
        ElectronicCard = 4,
        SPECTRUM_ENTERPRISES = 4,
        SmartCard = 5,
        SMARTCARD = 5,
        MatrixCard = 6,
        SMARTCARD_DSC_SIGNING = 6,
        SMS = 7,
        GoogleAuthenticator = 8,
        CIRRUS_MOBILE = 8,
        SyleLio = 9,
        SP_CIRRUS_MOBILE = 9,
        VoiceSMS = 10,
        SP_WEAR = 11,
        FIDO = 12,
        FIDO_U2F = 12,
        NymiBand = 13,
        Treo = 14,
        WEBAUTHN = 15
    }

    /// <summary>OTP algorithm of a token (the server's otp type numbers).</summary>
    public enum OTPTypes
    {
        EVENT_BASED_OTP = 0,
        TIME_BASED_OTP_SHA1 = 1,
        U2F = 8,
        FIDO2_UV = 24,
        FIDO_U2F_UV_TOKEN = 24,
        FIDO2_2FA = 25,
        FIDO_U2F_2FA_TOKEN = 25
    }

    /// <summary>OATH types of hardware tokens.</summary>
    public enum OathType
    {
        Event = 0,
        Time = 1,
        Numeric = 3,
        RSA = 5,
        MobileFIPs = 12
    }

    public enum DeviceUsage
    {
        AUTH = 0,
        Both = 1
    }

    public enum DevicePushAuthentication
    {
        phUseOtpOnly = 0
    }

    /// <summary>Sent by name (ToString) as notification.</summary>
    public enum NotificationTransport
    {
        Sms = 0,
        SMS = 0,
        Email = 1,
        HTTP_CALLBACK = 2
    }

    public enum PushMobileOsType
    {
        APNS = 0,
        FCM = 1
    }

    /// <summary>The server's OTP delivery numbers: 0 SMS, 1 e-mail, 2 voice call.</summary>
    public enum SendOtpDeliveryMethods
    {
        Sms = 0,
        Email = 1,
        Voice = 2
    }

    public enum SendPushMessageDeliveryMethods
    {
        PushSms = 0,
        Push = 2,
        PushAppQuestion = 2,
        Voice = 4
    }

    public enum FindUserFilterType
    {
        LoginName = 0,
        Name = 1,
        Email = 2,
        Raw = 3
    }

    public enum TokenEnabledStatusValues : short
    {
        New = -1,
        Enabled = 0,
        Disabled = 1,
        TestMode = 2
    }

    public enum DeviceStatusCodes : short
    {
        Enabled = 0,
        Disabled = 1
    }

    public enum DeviceActivationStatuses : short
    {
        New = 0,
        PendingActivation = 1,
        Activated = 2
    }
}

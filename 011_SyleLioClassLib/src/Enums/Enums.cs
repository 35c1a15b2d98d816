namespace SyleLioClassLib.Enums
{
    /// <summary>Administrator role of a user ([PartnerUser].[Admin Privilege] / [Super Admin Privilege]).</summary>
    public enum AdminRoleEnum
    {
        Unknown = -1,
        None = 0,
        UserManager = 1,
        HelpdeskAdmin = 2,
        HelpdeskPlus = 3,
        PartnerAdmin = 4,
        SuperAdmin = 5,
        MobileDeviceUser = 6,
        STdefaultEndUserRole = 7,
        API = 8,
        Auditor = 9,
        Administrator = PartnerAdmin
    }

    public enum AuthServerTransactionStatusEnum
    {
        Pending = 0,
        Approved = 1,
        Denied = 2,
        Rejected = Denied
    }

    /// <summary>Where a user's password is checked.</summary>
    public enum AuthenticationDirectoryEnum
    {
        Unspecified = 0,
        Local = 1,
        Remote = 2,
        ReadOnly = 3
    }

    /// <summary>Which value DeleteSecurityKey matches a U2F key by.</summary>
    public enum DeleteSecurityKeyIndicatorEnum
    {
        KeyHandle = 0,
        PublicKey = 1,
        All = 2
    }

    /// <summary>How SendOtp delivers a code (the "delivery" request field).</summary>
    public enum DeliveryMethodEnum : short
    {
        DeliverySms = 0,
        DeliveryEmail = 1,
        DeliveryPhoneCall = 2,
        Sms = DeliverySms,
        Email = DeliveryEmail,
        PushQrCode = 3,
        WearableDevice = 4
    }

    public enum DeviceEnabledStatusEnum : short
    {
        Enabled = 0,
        Disabled = 1
    }

    public enum UserStatusEnum : short
    {
        Enabled = 0,
        Active = Enabled,
        Disabled = 1
    }

    public enum FindUserFilterTypeEnum
    {
        FindUsersAll = 0,
        FindUsersStartsWith = 1,
        FindUsersEmailAddress = 2,
        FindUsersRawQuery = 3
    }

    /// <summary>How a tenant's secrets are stored ([PartnerSettings].[EncyptionType]).</summary>
    public enum KeyManagementProviderEnum : short
    {
        NONE_BASE64 = 0,
        LOCAL = 1,
        REMOTE = 2,
        // the remote providers a tenant may name (all reached through EncyptionEndPoint)
        FileEnc = LOCAL,
        WcfEnc = NONE_BASE64,
        AwsKms = 3,
        Pkcs11 = 4,
        AzrKms = 5,
        Gcp = 6,
        HashVault = 7,
        AzrKeyVault = 8,
        AwsKmsWrap = 9
    }

    public enum PartnerUserPasswordFormatEnum
    {
        PLAIN = 0,
        BCRYPT = 1
    }

    /// <summary>Kind of a session token ([PartnerUserSSOActivation].[Session Token Type]).</summary>
    public enum SecureSSOSessionTokenTypeEnum : short
    {
        SSO = 0,
        Mobile = 1,
        MobilePrivilege = 2,
        FidoServer = 3,
        OneTime = 4,
        ACTIVE_DIRECTORY = 5
    }

    public enum SendDeviceActivationMethodsEnum
    {
        Email = 0,
        Sms = 1
    }

    /// <summary>How a notification or one-time code reaches the user.</summary>
    public enum NotificationTransportEnum : short
    {
        NotificationSMS = 0,
        NotificationEmail = 1,
        VoiceCall = 2,
        NotificationPush = 3,
        IVR_CALL = VoiceCall
    }

    /// <summary>Message templates a tenant may customise.</summary>
    public enum NotificationTemplateEnum
    {
        TEMPLATE_PREFERRED_OFFLINE_AUTH_DENY = 1,
        NOTIFICATION_IVR_APPROVED = 2,
        NOTIFICATION_IVR_REJECT = 3
    }

    /// <summary>Outcome of a phone reply to a push/SMS/IVR request.</summary>
    public enum ResponseCodesEnum
    {
        PushRequestApproved = 0,
        PushRequestDeclined = 1,
        PushRequestCanceled = 2
    }

    /// <summary>Answer of a jQuery session check of the portal.</summary>
    public enum CheckSessionJQueryResponse
    {
        OK = 0,
        ALLOW = OK,
        SessionError = 1,
        DISALLOW = SessionError,
        IPMismatch = 2
    }
}

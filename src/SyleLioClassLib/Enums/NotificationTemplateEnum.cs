/*
 * Gives each customisable message one number, grouped by channel: the answers to a voice-call
 * push, e-mails, SMS texts, and the voice call that delivers a code.
 */
namespace SyleLioClassLib.Enums
{
    /// <summary>
    /// Message templates a tenant may customise ([NotificationTemplate].[TemplateCode] holds the
    /// name). Names that callers spell differently for the same message are aliases of one value.
    /// </summary>
    public enum NotificationTemplateEnum
    {
        /// <summary>
        /// Numbering starts at 1, so a default (zero) value of this enum names no template.
        /// </summary>
        TEMPLATE_PREFERRED_OFFLINE_AUTH_DENY = 1,

        // voice call answers after a push by call
        NOTIFICATION_IVR_APPROVED = 2,
        IvrAuthenticationSuccess = NOTIFICATION_IVR_APPROVED,
        MobileDeviceAuthenticationChannelTypeVoiceAuthenticationSucceeded = NOTIFICATION_IVR_APPROVED,
        NOTIFICATION_IVR_REJECT = 3,
        IvrAuthenticationFailure = NOTIFICATION_IVR_REJECT,
        MobileDeviceAuthenticationChannelTypeVoiceAuthenticationFailed = NOTIFICATION_IVR_REJECT,

        // e-mails
        OtpDelivery = 4,
        /// <summary>
        /// Enum.Parse maps every alias to the same number, but ToString of a shared value may
        /// return any of its names.
        /// </summary>
        SEND_OTP_EMAIL = OtpDelivery,
        UserEnrollment = 5,
        USER_ENROLLMENT = UserEnrollment,
        Enrollment = UserEnrollment,
        /// <summary>
        /// UserActivation is the enrolment e-mail (5), while PARTNER_USER_ACTIVATION below is the
        /// token activation e-mail (7).
        /// </summary>
        UserActivation = UserEnrollment,
        PasswordReset = 6,
        PASSWORD_RESET = PasswordReset,
        DeviceActivation = 7,
        DEVICE_ACTIVATION = DeviceActivation,
        Token_Activation = DeviceActivation,
        PARTNER_USER_ACTIVATION = DeviceActivation,
        PasswordChanged = 8,
        ACCOUNT_PASSWORD_CHANGED = PasswordChanged,
        PASSWORD_CHANGED = PasswordChanged,
        AccountLocked = 9,
        ACCOUNT_LOCKED = AccountLocked,
        AccountUnlocked = 10,
        ACCOUNT_UNLOCKED = AccountUnlocked,
        LoginInformation = 11,
        LOGIN_INFORMATION = LoginInformation,
        User_Login = LoginInformation,
        TenantWelcomeLetter = 12,
        TenantWelcome = TenantWelcomeLetter,
        /// <summary>
        /// The numbers are not in channel order: 17 to 19 are e-mails that come after the SMS and
        /// voice numbers, so a new template needs a number not yet used (20 onward), or it becomes
        /// an alias.
        /// </summary>
        LicenseTermsOfUse = 17,
        TempPwd = 18,
        AdminUserResetPasswordNotice = 19,

        // SMS
        OtpDeliveryViaSms = 13,
        MobileDeviceAuthenticationChannelTypeSmsOtpPasscode = OtpDeliveryViaSms,
        YesNoPush = 14,
        MobileDeviceAuthenticationChannelTypeSmsPushSmsQuestion = YesNoPush,
        DeviceActivationSms = 15,
        MobileDeviceActivationUrlSms = DeviceActivationSms,

        // voice calls
        OtpDeliveryViaIvr = 16,
        MobileDeviceAuthenticationChannelTypeVoiceOtpDeliveryMessageUserId = OtpDeliveryViaIvr
    }
}

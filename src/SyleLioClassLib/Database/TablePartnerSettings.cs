using System;

namespace SyleLioClassLib.Database
{
    /// <summary>A row of [PartnerSettings].</summary>
    public partial class TablePartnerSettings
    {
        /// <summary>
        /// PartnerId is the tenant these settings belong to.
        /// </summary>
        public int Id { get; set; }
        public int PartnerId { get; set; }
        /// <summary>
        /// Nullable columns come back null when the column holds no value, and nothing in this
        /// class puts a fallback in their place.
        /// </summary>
        public short? MaxUserFailedLogins { get; set; }
        public int? MaxUsers { get; set; }
        public int? MaxDevices { get; set; }
        public DateTime? ExpirationDate { get; set; }
        public string SendActivationEmailFromName { get; set; }
        public string SendActivationEmailFromAddress { get; set; }
        public string SendActivationEmailSubject { get; set; }
        public string SendActivationEmailBody { get; set; }
        public short? SendeMailFormat { get; set; }
        public string SendOTPEmailFromName { get; set; }
        public string SendOTPEmailFromAddress { get; set; }
        public string SendOTPEmailSubject { get; set; }
        public string SendOTPEmailBody { get; set; }
        public string SendForgotPasswordEmailFromName { get; set; }
        public string SendForgotPasswordEmailFromAddress { get; set; }
        public string SendForgotPasswordEmailSubject { get; set; }
        public string SendForgotPasswordEmailBody { get; set; }
        public string ActivationCode { get; set; }
        public string SendOTPSMSMessage { get; set; }
        public string SendTransactionSMSMessage { get; set; }
        public string SendTransactionStatusSMSMessage { get; set; }
        public string TimeZone { get; set; }
        public short? TimeZoneOffset { get; set; }
        /// <summary>
        /// Lifetimes are counts of seconds, so 300 means five minutes.
        /// </summary>
        public int? SMSOTPLifeTimeSeconds { get; set; }
        public int? EmailOTPLifeTimeSeconds { get; set; }
        public int? TempOTPLifeTimeSeconds { get; set; }
        public short? EncyptionType { get; set; }
        public string EncyptionEndPoint { get; set; }
        public string DirectoryAuthEndPoint { get; set; }
        public string IV { get; set; }
        public string Salt { get; set; }
        public short? DirectoryAuthType { get; set; }
        public int? LastEventLogSyncId { get; set; }
        public DateTime? LastEventLogSyncDate { get; set; }
        public string SendSMSActivation { get; set; }
        public short? PasswordExpirationDays { get; set; }
        public string APISecurity { get; set; }
        public string SendIVRMessage { get; set; }
        public string SendIVRSuccess { get; set; }
        public string SendIVRFailure { get; set; }

        // The tenant's policies of the portal's settings page (the columns' defaults as initial values).
        public short? MaxFailedUsernamePasswordLoginAttempts { get; set; } = 5;
        /// <summary>
        /// These initial values apply only to objects built in code. Any setter that runs later
        /// replaces them, and for the nullable member that includes null. The bool members start
        /// false.
        /// </summary>
        public bool FidoPasswordlessEnabled { get; set; }
        public bool FidoSecondFactorEnabled { get; set; }
        public bool AllowAdminsToActivateFido2Tokens { get; set; }
        public bool Fido2AllowTemporaryOTP { get; set; }
        /// <summary>
        /// A byte holds 0 to 255 and a short up to 32767. The initial values 6, 2, 4, 30, 365 and
        /// 1000 fit, but a column value of 40000 would not fit a short.
        /// </summary>
        public byte Fido2DefaultSendOtpLength { get; set; } = 6;
        public bool AlwaysAllowMobileTokenResets { get; set; }
        public short DefaultTokenExpirationIncrementDays { get; set; } = 365;
        public byte DefaultTotpTokenDriftUnits { get; set; } = 2;
        public string MobileProvisioningIssuer { get; set; }
        public bool ExceedTokenUsesWarningOnly { get; set; }
        public bool AllowLoginEmailName { get; set; }
        public bool AllowLoginSsoName { get; set; }
        public bool AllowVpnPinReset { get; set; }
        public bool AllowVpnPinAllowAlpha { get; set; }
        public byte AllowVpnPinResetPinLength { get; set; } = 4;
        public bool CountPushTimeoutsAsRejected { get; set; }
        public byte IvrTimeOut { get; set; } = 30;
        public string IvrCancelKey { get; set; }
        public short MaxAuditRecordCount { get; set; } = 1000;
        public short MaxAuthenticationHistoryRecordCount { get; set; } = 1000;
        public bool LogEventOtpUsageInOtpTable { get; set; }
        public bool LogSuccessfulApiCheck { get; set; }
    }
}

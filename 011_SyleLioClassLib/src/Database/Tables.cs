using System;

namespace SyleLioClassLib.Database
{
    /// <summary>A row of [Partner] (a tenant).</summary>
    public partial class TablePartner
    {
        public int Id { get; set; }
        public string PartnerName { get; set; }
        public string MasterSeed { get; set; }
        public DateTime? LastUpdated { get; set; }
        public string AuthServerLoginName { get; set; }
        public string AuthServerLoginPassword { get; set; }
        public string PrintedSerialNumberPrefix { get; set; }
        public short? SMSGatewayProvider { get; set; }
        public string SMTPServer { get; set; }
        public string SMTPServerUsername { get; set; }
        public string SMTPServerPassword { get; set; }
        public string EmailSubject { get; set; }
        public string EmailFromName { get; set; }
        public string EmailFromAddress { get; set; }
        public string EmailBody { get; set; }
        public string LicensedOptions { get; set; }
        public string SMSSid { get; set; }
        public string SMSGatewayUserName { get; set; }
        public string SMSGatewayUsername { get => SMSGatewayUserName; set => SMSGatewayUserName = value; }
        public string SMSGatewayPassword { get; set; }
        public string SMSGatewayProviderSpecific1 { get; set; }
        public string SMSGatewayProviderSpecific2 { get; set; }
        public string DomainName { get; set; }
    }

    /// <summary>A row of [PartnerUser] (a user of a tenant).</summary>
    public partial class TablePartnerUser
    {
        public int Id { get; set; }
        public int PartnerId { get; set; }
        public string LoginName { get; set; }
        public string LoginPassword { get; set; }
        public DateTime? DisabledDate { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string CellPhone { get; set; }
        public string AdminPrivilege { get; set; }
        public string SuperAdminPrivilege { get; set; }
        public DateTime? LastLoginDate { get; set; }
        public DateTime? CreatedDate { get; set; }
        public int? GroupId { get; set; }
        public string TimeZone { get; set; }
        public int? TimeZoneOffset { get; set; }
        /// <summary>Holds the pending push/SMS request's approval time (DateTime.ToBinary) once approved.</summary>
        public string SMSEmail { get; set; }
        public short? UseSMSEmail { get; set; }
        public string IV { get; set; }
        public string Salt { get; set; }
        public DateTime? PasswordExpirationDate { get; set; }
        public string PasswordRecoveryToken { get; set; }
        public DateTime? PasswordRecoveryTokenExpirationDate { get; set; }
        /// <summary>Id of the pending push request (null when none).</summary>
        public string PushToken { get; set; }
        public string PushTokenType { get; set; }
        public string PushChallenge { get; set; }
        public short BypassMFA { get; set; }
        public short VIP { get; set; }
        public int? FailedUsernamePasswordLoginAttempts { get; set; }
        /// <summary>1 once the user finished the portal's onboarding tour.</summary>
        public int OnboardingTourCompleted { get; set; }

        /// <summary>Saves the pending push request fields (SMSEmail, PushToken, PushTokenType, PushChallenge).</summary>
        public void UpdatePushRequestInfo(Connection conn)
        {
            conn.Execute("UPDATE [PartnerUser] SET [SMSEmail]=@p0, [Push Token]=@p1, [Push Token Type]=@p2, [PushChallenge]=@p3 WHERE [Id]=@p4",
                SMSEmail, PushToken, PushTokenType, PushChallenge, Id);
        }

        public void UpdateSmsInternalId(Connection conn)
        {
            conn.Execute("UPDATE [PartnerUser] SET [SMSEmail]=@p0 WHERE [Id]=@p1", SMSEmail, Id);
        }
    }

    /// <summary>A row of [Device] (a token: hardware OTP, mobile app, SMS/e-mail, U2F key).</summary>
    public partial class TableDevice
    {
        public int Id { get; set; }
        public int? PartnerId { get; set; }
        public int? JobId { get; set; }
        public int? BatchId { get; set; }
        public int SerialNumber { get; set; }
        public string DeviceVersion { get; set; }
        public int OTPLength { get; set; }
        public string MaxUses { get; set; }
        public string SecretKey { get; set; }
        public string StartingCounter { get; set; }
        public int SecretKeyDerivationMethod { get; set; }
        public int OTPType { get; set; }
        public string PrintedSerialNumber { get; set; }
        public int? AssignedPartnerUserId { get; set; }
        public string NextCounter { get; set; }
        public DateTime? LastOTPValidation { get; set; }
        public short? FailedOTPRequests { get; set; }
        public short? OTPWindowSize { get; set; }
        public string PIN { get; set; }
        public string UniqueIdentifier { get; set; }
        public DateTime? SecretKeyExpiration { get; set; }
        public string SecretKeyChallengeServer { get; set; }
        public string SecretKeyChallengeClient { get; set; }
        public short DeviceType { get; set; }
        public string Manufacturer { get; set; }
        public string PhysicalDeviceId { get; set; }
        public DateTime? ProvisionDate { get; set; }
        public short? Status { get; set; }
        public short? TimeDrift { get; set; }
        public string TempOTP { get; set; }
        public string SendOTP { get; set; }
        public DateTime? TempOTPExpirationDate { get; set; }
        public DateTime? SendOTPExpirationDate { get; set; }
        public DateTime? PushProvisionDate { get; set; }
        public string Usage { get; set; }
        public string PushProvisionToken { get; set; }
        public string MobileTokenIssuerName { get; set; }
        public string TokenAlias { get; set; }
        public int MobileUsageFlags { get; set; }
    }

    /// <summary>A row of [PartnerSettings].</summary>
    public partial class TablePartnerSettings
    {
        public int Id { get; set; }
        public int PartnerId { get; set; }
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
    }

    /// <summary>A row of [PartnerSSOSettings].</summary>
    public partial class TablePartnerSSOSettings
    {
        public int Id { get; set; }
        public int? PartnerId { get; set; }
        public short? AllowSingleFactor { get; set; }
        public short? AllowSSO { get; set; }
        public string LogoURL { get; set; }
        public short? AllowChangePassword { get; set; }
        public int? C2FAuthEngine { get; set; }
        public int? C1FAuthEngine { get; set; }
        public string C2FEndpoint { get; set; }
        public string C1FEndpoint { get; set; }
        /// <summary>The engine that checks a single-factor (password only) login.</summary>
        public int? SingleFactorAuthEngine { get => C1FAuthEngine; set => C1FAuthEngine = value; }
    }

    /// <summary>A row of [PartnerUserSSOActivation]: a mobile/SSO activation or a session token.</summary>
    public partial class TablePartnerUserSSOActivation
    {
        public int Id { get; set; }
        public int PartnerId { get; set; }
        public int PartnerUserId { get; set; }
        public string Recovery { get; set; }
        public string Password { get; set; }
        public DateTime? ProvisionDate { get; set; }
        public string ProvisionClientIPAddress { get; set; }
        public string UniqueId { get; set; }
        public int? SecureSSOOption { get; set; }
        public string SSOName { get; set; }
        public string SSOMobileSessionToken { get; set; }
        public short? SessionTokenType { get; set; }
        public DateTime? SessionTokenExpiration { get; set; }
    }

    /// <summary>A row of [DeviceFIDOApp]: a U2F key registered (State 1) or a pending challenge (State 0).</summary>
    public partial class TableDeviceFIDOApp
    {
        public int? Id { get; set; }
        public int PartnerId { get; set; }
        public int? PartnerUserId { get; set; }
        public int? DeviceId { get; set; }
        public string KeyHandleB64 { get; set; }
        public string AppIdHashB64 { get; set; }
        public string AppIdECC256PublicCertB64 { get; set; }
        public string AttestationDERCert { get; set; }
        public string AppIdFriendlyName { get; set; }
        public string Version { get; set; }
        public string SessionIdB64 { get; set; }
        public int? State { get; set; }
        public string ChallengeHashB64 { get; set; }
        public DateTime? LastUpdateDate { get; set; }
        public int LastCounter { get; set; }
        public string UserDefinedName { get; set; }
        public string SupportedTransports { get; set; }
    }

    /// <summary>A row of [PartnerUserAudit] (the audit trail).</summary>
    public partial class TablePartnerUserAudit
    {
        public int Id { get; set; }
        public int Action { get; set; }
        public string Result { get; set; }
        public int ResultCode { get; set; }
        public short Severity { get; set; }
        public DateTime Date { get; set; }
        public short Type { get; set; }
        public int? PartnerUserId { get; set; }
        public int? PartnerId { get; set; }
        public string IPv4 { get; set; }
        public string IPv6 { get; set; }
        public string ApiKeyName { get; set; }
        public string RequestData { get; set; }
    }
}

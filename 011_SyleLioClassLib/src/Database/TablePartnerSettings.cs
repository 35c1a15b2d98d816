using System;

namespace SyleLioClassLib.Database
{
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
}

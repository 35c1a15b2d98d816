/*
 * Entity holding per-partner settings. It covers limits on failed logins, users and devices with
 * an expiry date, and sender, subject and body for activation, OTP and forgot-password email. It
 * also holds SMS and IVR message texts, the time zone, OTP lifetimes, endpoints and type codes for
 * encryption, event spooling and directory authentication, an IV and salt, and event log sync
 * markers.
 */
namespace MfaDbEf6
{
    using System;
    
    public partial class PartnerSetting
    {
        public int Id { get; set; }
        public int Partner_Id { get; set; }
        /// <summary>
        /// The limits are nullable, so a missing value is distinct from zero and code reading them
        /// must decide what null means.
        /// </summary>
        public Nullable<short> Max_User_Failed_Logins { get; set; }
        public Nullable<int> Max_Users { get; set; }
        public Nullable<int> Max_Devices { get; set; }
        public Nullable<System.DateTime> Expiration_Date { get; set; }
        public string SendActivationEmailFromName { get; set; }
        public string SendActivationEmailFromAddress { get; set; }
        public string SendActivationEmailSubject { get; set; }
        public string SendActivationEmailBody { get; set; }
        public Nullable<short> SendeMailFormat { get; set; }
        public string SendOTPEmailFromName { get; set; }
        public string SendOTPEmailFromAddress { get; set; }
        public string SendOTPEmailSubject { get; set; }
        public string SendOTPEmailBody { get; set; }
        public string SendForgotPasswordEmailFromName { get; set; }
        public string SendForgotPasswordEmailFromAddress { get; set; }
        public string SendForgotPasswordEmailSubject { get; set; }
        public string SendForgotPasswordEmailBody { get; set; }
        public string Activation_Code { get; set; }
        public string SendOTPSMSMessage { get; set; }
        public string SendTransactionSMSMessage { get; set; }
        public string SendTransactionStatusSMSMessage { get; set; }
        public string TimeZone { get; set; }
        public Nullable<short> TimeZoneOffset { get; set; }
        /// <summary>
        /// OTP lifetimes are counts of seconds. For example, 300 gives a five-minute validity
        /// window for that delivery channel.
        /// </summary>
        public Nullable<int> SMSOTPLifeTimeSeconds { get; set; }
        public Nullable<int> EmailOTPLifeTimeSeconds { get; set; }
        public Nullable<int> TempOTPLifeTimeSeconds { get; set; }
        public Nullable<short> EncyptionType { get; set; }
        public Nullable<short> EventSpoolerOption { get; set; }
        public string EventSpoolerEndPoint { get; set; }
        public string EventSpoolerError { get; set; }
        public string EventSpoolerActionRequired { get; set; }
        public string EventSpoolerInfo { get; set; }
        public string EventSpoolerWarning { get; set; }
        public string EventSpoolerSuccess { get; set; }
        public string EncyptionEndPoint { get; set; }
        public string DirectoryAuthEndPoint { get; set; }
        /// <summary>
        /// IV and Salt are stored as strings, so any byte values are encoded by the code that
        /// writes them.
        /// </summary>
        public string IV { get; set; }
        public string Salt { get; set; }
        public Nullable<short> DirectoryAuthType { get; set; }
        /// <summary>
        /// The last synced event log id and its date are separate nullable columns, so saving them
        /// together keeps them in step.
        /// </summary>
        public Nullable<int> LastEventLogSyncId { get; set; }
        public Nullable<System.DateTime> LastEventLogSyncDate { get; set; }
        public string SendSMSActivation { get; set; }
        public Nullable<short> Password_Expiration_Days { get; set; }
        public string API_Security { get; set; }
        public string Send_IVR_Message { get; set; }
        public string Send_IVR_Success { get; set; }
        public string Send_IVR_Failure { get; set; }
    }
}

/*
 * Holds one [Device] row as RowMapper reads and writes it, matching each public property to a
 * column whose name, without spaces and underscores and with case ignored, is the same. The other
 * part of this partial class casts DeviceType to DeviceTypesEnum to sort a token into hard, mobile
 * or desktop kinds. This part derives the token's usage from Usage and its disabled state from
 * Status.
 */
using System;
using SyleLioClassLib.Constants;

namespace SyleLioClassLib.Database
{
    /// <summary>A row of [Device] (a token: hardware OTP, mobile app, SMS/e-mail, U2F key).</summary>
    public partial class TableDevice
    {
        /// <summary>
        /// RowMapper.InsertRow leaves the Id column out, so a new row's Id comes from the database
        /// and is returned by the insert rather than read from here.
        /// </summary>
        public int Id { get; set; }
        public int? PartnerId { get; set; }
        public int? JobId { get; set; }
        public int? BatchId { get; set; }
        /// <summary>
        /// RowMapper skips NULL columns, so a NULL here leaves a non-nullable property such as this
        /// one at its default, 0.
        /// </summary>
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
        /// <summary>
        /// A value with no named DeviceTypesEnum member still casts without error, and the kind
        /// checks in the other part then all return false for it.
        /// </summary>
        public short DeviceType { get; set; }
        public string Manufacturer { get; set; }
        public string PhysicalDeviceId { get; set; }
        public DateTime? ProvisionDate { get; set; }
        public short? Status { get; set; }
        public short? TimeDrift { get; set; }
        /// <summary>A matrix card's grid values, row by row, joined by '-'.</summary>
        public string MatrixCardValue { get; set; }
        public short? MatrixRows { get; set; }
        public short? MatrixColumns { get; set; }
        /// <summary>For a copy of a token (duplicate_device), the printed serial number of its source.</summary>
        public string MatrixOptions { get; set; }
        public string MatrixRowHeader { get; set; }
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

        /// <summary>What the token may do, read from [Usage].</summary>
        public MobileUsage MobileUsage
        {
            // There is no setter, so RowMapper.Map never fills this property; it is parsed again
            // from Usage on every read, so a change to Usage shows on the next read.
            get
            {
                return MobileUsage.Parse(Usage);
            }
        }

        /// <summary>The token is disabled ([Status] 1).</summary>
        public bool IsDisabled()
        {
            // A NULL Status is compared as null, and null never equals Disabled, so such a row
            // counts as not disabled.
            return Status == (short)Enums.DeviceEnabledStatusEnum.Disabled;
        }
    }
}

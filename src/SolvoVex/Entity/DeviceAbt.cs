/*
 * Holds one token device record: its tenant, job and batch links, serial numbers, OTP settings and
 * counters, key material, assignment to a user, status, matrix card data, and short-lived OTP
 * values with their expiry times.
 */
using System;

namespace SolvoVex.Entity
{
    public partial class DeviceAbt
    {
        public int Id { get; set; }
        public int? PartnerId { get; set; }
        public int? JobId { get; set; }
        public int? BatchId { get; set; }
        /// <summary>
        /// This int is kept apart from the string PrintedSerialNumber; PartnerUserOtp and
        /// PartnerUserAudit match tokens by the printed one.
        /// </summary>
        public int SerialNumber { get; set; }
        public string DeviceVersion { get; set; }
        public string RfidTag { get; set; }
        public int? RfidProtocol { get; set; }
        public string ManufacturingDate { get; set; }
        /// <summary>
        /// Non-nullable, so a new object starts at 0 until it is set.
        /// </summary>
        public int OtpLength { get; set; }
        public int SerialNumberDerivationMethod { get; set; }
        /// <summary>
        /// MaxUses, StartingCounter and NextCounter are strings, so any counting on them needs a
        /// parse first and a format back.
        /// </summary>
        public string MaxUses { get; set; }
        public string SecretKey { get; set; }
        public string StartingCounter { get; set; }
        public int SecretKeyDerivationMethod { get; set; }
        public int OtpType { get; set; }
        public string PrintedSerialNumber { get; set; }
        public int? AssignedPartnerUserId { get; set; }
        public string NextCounter { get; set; }
        public DateTime? LastOtpValidation { get; set; }
        /// <summary>
        /// Nullable shorts: null when unset, and at most 32767 when set.
        /// </summary>
        public short? FailedOtpRequests { get; set; }
        public short? OtpWindowSize { get; set; }
        public string Pin { get; set; }
        public string UniqueIdentifier { get; set; }
        public DateTime? SecretKeyExpiration { get; set; }
        public string SecretKeyChallengeServer { get; set; }
        public string SecretKeyChallengeClient { get; set; }
        /// <summary>
        /// Non-nullable short, so a new object holds 0 until it is set.
        /// </summary>
        public short DeviceType { get; set; }
        public string Manufacturer { get; set; }
        public string PhysicalDeviceId { get; set; }
        public DateTime? ProvisionDate { get; set; }
        public short? Status { get; set; }
        /// <summary>
        /// Signed and nullable, so it can hold a drift either way, or none at all.
        /// </summary>
        public short? TimeDrift { get; set; }
        public string MatrixCardValue { get; set; }
        public string MatrixChallenge { get; set; }
        public short? MatrixRows { get; set; }
        public short? MatrixColumns { get; set; }
        public string MatrixOptions { get; set; }
        public string MatrixRowHeader { get; set; }
        public string TempOtp { get; set; }
        public string SendOtp { get; set; }
        /// <summary>
        /// TempOtp and SendOtp each pair with one of these two expiration times.
        /// </summary>
        public DateTime? TempOtpExpirationDate { get; set; }
        public DateTime? SendOtpExpirationDate { get; set; }
    }
}

/*
 * Holds one [DeviceFIDOApp] row for RowMapper; a NULL column leaves a nullable property null, but
 * leaves PartnerId and LastCounter at 0.
 */
using System;

namespace SyleLioClassLib.Database
{
    /// <summary>A row of [DeviceFIDOApp]: a U2F key registered (State 1) or a pending challenge (State 0).</summary>
    public partial class TableDeviceFIDOApp
    {
        /// <summary>
        /// InsertRow leaves out only a column named exactly "Id", so this nullable Id is never
        /// written on insert.
        /// </summary>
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
}

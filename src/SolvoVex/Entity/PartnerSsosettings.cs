/*
 * Holds a tenant's SSO settings: flags for single factor, SSO and password change, a logo URL,
 * certificate strings with SsoPw, and an engine and endpoint each for C2f and C1f.
 */
using System;

namespace SolvoVex.Entity
{
    public partial class PartnerSsosettings
    {
        public int Id { get; set; }
        public int? PartnerId { get; set; }
        /// <summary>
        /// The flags are short?, not bool, so test their values.
        /// </summary>
        public short? AllowSingleFactor { get; set; }
        public short? AllowSso { get; set; }
        public string LogoUrl { get; set; }
        public short? AllowChangePassword { get; set; }
        public string SsoPw { get; set; }
        public string SsoCert { get; set; }
        public string SsoCertPublic { get; set; }
        public int? C2fAuthEngine { get; set; }
        public int? C1fAuthEngine { get; set; }
        public string C2fEndpoint { get; set; }
        public string C1fEndpoint { get; set; }
    }
}

/*
 * Holds one claim name and definition a tenant sets for an app.
 */
using System;

namespace SolvoVex.Entity
{
    public partial class PartnerSsoappsClaims
    {
        public int Id { get; set; }
        public int PartnerId { get; set; }
        public int AppId { get; set; }
        public string AppClaimName { get; set; }
        public string AppClaimDefinition { get; set; }
    }
}

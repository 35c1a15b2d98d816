/*
 * Links an SSO app to an app policy for a tenant; every link is nullable.
 */
using System;

namespace SolvoVex.Entity
{
    public partial class PartnerSsoappsPoliciesApps
    {
        public int Id { get; set; }
        public int? PartnerId { get; set; }
        public int? SsoAppId { get; set; }
        public int? SsoAppsPoliciesId { get; set; }
    }
}

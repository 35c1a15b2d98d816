/*
 * Holds a named SSO role with a description within one tenant.
 */
using System;

namespace SolvoVex.Entity
{
    public partial class PartnerSsoroles
    {
        public int Id { get; set; }
        public int PartnerId { get; set; }
        public string Description { get; set; }
        public string Name { get; set; }
    }
}

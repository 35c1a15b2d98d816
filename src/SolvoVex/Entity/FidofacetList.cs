/*
 * Holds one facet app for an app id, with a FIDO type and a tenant.
 */
using System;

namespace SolvoVex.Entity
{
    public partial class FidofacetList
    {
        public int Id { get; set; }
        public string AppId { get; set; }
        public string FacetApp { get; set; }
        public short FidoType { get; set; }
        public int PartnerId { get; set; }
    }
}

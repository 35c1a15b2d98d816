/*
 * Holds an id, an optional serial number and an optional next-update time.
 */
using System;

namespace SolvoVex.Entity
{
    public partial class AuthenticatorMetadataToc
    {
        public int Id { get; set; }
        public int? SerialNumber { get; set; }
        public DateTime? NextUpdate { get; set; }
    }
}

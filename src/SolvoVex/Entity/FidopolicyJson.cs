/*
 * Holds a policy as raw JSON text with its type and an optional tenant.
 */
using System;

namespace SolvoVex.Entity
{
    public partial class FidopolicyJson
    {
        public int Id { get; set; }
        public int? PartnerId { get; set; }
        public string Json { get; set; }
        public string PolicyType { get; set; }
    }
}

/*
 * Entity storing a policy as raw JSON text with a policy type, optionally scoped to a partner.
 */
namespace MfaDbEf6
{
    using System;
    
    public partial class FIDOPolicyJson
    {
        public int Id { get; set; }
        public Nullable<int> partner_id { get; set; }
        public string json { get; set; }
        public string policy_type { get; set; }
    }
}

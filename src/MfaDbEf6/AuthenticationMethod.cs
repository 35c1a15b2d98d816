/*
 * Entity for a named authentication method and the user authentication history rows that point to
 * it.
 */
namespace MfaDbEf6
{
    using System.Collections.Generic;
    
    public partial class AuthenticationMethod
    {
        public AuthenticationMethod()
        {
            // Starts as an empty set, so code can add history rows to a new instance without a
            // null check.
            this.PartnerUserAuthenticationHistories = new HashSet<PartnerUserAuthenticationHistory>();
        }
    
        public int Id { get; set; }
        public string Name { get; set; }
    
        public virtual ICollection<PartnerUserAuthenticationHistory> PartnerUserAuthenticationHistories { get; set; }
    }
}

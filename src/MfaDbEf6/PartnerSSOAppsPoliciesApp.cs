/*
 * Join entity linking an SSO app to an SSO app policy for a partner. Every link column is
 * nullable.
 */
namespace MfaDbEf6
{
    using System;
    
    public partial class PartnerSSOAppsPoliciesApp
    {
        public int Id { get; set; }
        public Nullable<int> Partner_Id { get; set; }
        public Nullable<int> SSO_App_Id { get; set; }
        public Nullable<int> SSO_Apps_Policies_Id { get; set; }
    }
}

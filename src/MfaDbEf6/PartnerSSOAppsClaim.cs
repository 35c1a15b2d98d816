/*
 * Entity defining one named claim for a partner's SSO app, with the claim definition stored as
 * text.
 */
namespace MfaDbEf6
{
    public partial class PartnerSSOAppsClaim
    {
        public int Id { get; set; }
        public int Partner_Id { get; set; }
        public int App_Id { get; set; }
        public string App_Claim_Name { get; set; }
        public string App_Claim_Definition { get; set; }
    }
}

/*
 * Entity for a named SSO role with a description, owned by a partner.
 */
namespace MfaDbEf6
{
    public partial class PartnerSSORole
    {
        public int Id { get; set; }
        public int Partner_Id { get; set; }
        public string Description { get; set; }
        public string Name { get; set; }
    }
}

/*
 * Holds one email address for a partner user. Nothing here stops several addresses from being
 * marked IsPrimary.
 */
namespace MfaDbEf6
{
    public class PartnerUserEmail
    {
        public int Id { get; set; }
        public int PartnerUserId { get; set; }
        public string EmailAddress { get; set; }
        public bool IsPrimary { get; set; }

        public virtual PartnerUser PartnerUser { get; set; }
    }
}

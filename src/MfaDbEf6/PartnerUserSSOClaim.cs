/*
 * Stores the claims for one user and app within a partner as a single string column.
 */
namespace MfaDbEf6
{
    public partial class PartnerUserSSOClaim
    {
        public int Id { get; set; }
        public int Partner_Id { get; set; }
        public int Partner_User_Id { get; set; }
        public int App_Id { get; set; }
        public string Claims { get; set; }
    }
}

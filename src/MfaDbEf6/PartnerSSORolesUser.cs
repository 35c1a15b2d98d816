/*
 * Join entity assigning a partner user to an SSO role within a partner.
 */
namespace MfaDbEf6
{
    public partial class PartnerSSORolesUser
    {
        public int Id { get; set; }
        public int Partner_Id { get; set; }
        public int Role_Id { get; set; }
        public int Partner_User_Id { get; set; }
    }
}

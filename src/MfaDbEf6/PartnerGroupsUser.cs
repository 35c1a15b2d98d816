/*
 * Join entity placing a partner user into a group, scoped by partner id.
 */
namespace MfaDbEf6
{
    public partial class PartnerGroupsUser
    {
        public int Id { get; set; }
        public int Partner_Id { get; set; }
        public int Group_Id { get; set; }
        public int Partner_User_Id { get; set; }
    }
}

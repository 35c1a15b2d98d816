/*
 * Links a partner to an optional user, app policy and group by id. Only Partner_Id is required.
 */
using System;

namespace MfaDbEf6
{
    public partial class PartnerUserSSO
    {
        public int Id { get; set; }
        public int Partner_Id { get; set; }
        public Nullable<int> Partner_User_Id { get; set; }
        public Nullable<int> App_Policy_Id { get; set; }
        public Nullable<int> Partner_Group_Id { get; set; }
    }
}

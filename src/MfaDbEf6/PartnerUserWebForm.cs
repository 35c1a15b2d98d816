/*
 * Stores a partner user's login name, password and last login time for one SSO app, keyed by
 * Partner_SSO_Apps_Id.
 */
using System;

namespace MfaDbEf6
{
    public partial class PartnerUserWebForm
    {
        public int Id { get; set; }
        public int Partner_User_Id { get; set; }
        public int Partner_SSO_Apps_Id { get; set; }
        public string Login_Name { get; set; }
        public string Login_Password { get; set; }
        public string C_Extra1 { get; set; }
        public Nullable<DateTime> Last_Login_Date { get; set; }
    }
}

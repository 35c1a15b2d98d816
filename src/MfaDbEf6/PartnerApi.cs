/*
 * Entity for a partner's API credential. It holds login, key and access-rights strings, a
 * description, the creator and creation date, and the last access date and IP, which are nullable.
 */
namespace MfaDbEf6
{
    using System;
    
    public partial class PartnerApi
    {
        public int Id { get; set; }
        public int Partner_Id { get; set; }
        public System.DateTime Created_Date { get; set; }
        public int Created_By_Partner_User_Id { get; set; }
        public Nullable<System.DateTime> Last_Accessed__Date { get; set; }
        public string Last_Accessed_IP { get; set; }
        public string Description { get; set; }
        public string Access_Login { get; set; }
        public string Access_Key { get; set; }
        public string Access_Rights { get; set; }
    }
}

/*
 * Holds one user record with names, login credentials, and fields for when it was created and last
 * updated. The last updater is stored by first and last name rather than by id.
 */
using System;

namespace MfaDbEf6
{
    public class User {
        public int Id { get; set; }
        public string First_Name { get; set; }
        public string Last_Name { get; set; }
        public string Security_Options { get; set; }
        public DateTime Last_Updated { get; set; }
        public string Last_Updated_By_First_Name { get; set; }
        public string Last_Updated_By_Last_Name { get; set; }
        public DateTime Created_On { get; set; }
        public string User_Name { get; set; }
        public string Password { get; set; }
        public string EMail { get; set; }
    }
}

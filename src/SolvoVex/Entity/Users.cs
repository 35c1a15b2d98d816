/*
 * Holds an account: first and last name, user name, password, email, security options, creation
 * time, and who updated it last and when.
 */
using System;

namespace SolvoVex.Entity
{
    public partial class Users
    {
        public int Id { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string SecurityOptions { get; set; }
        /// <summary>
        /// Non-nullable, so an unset object holds DateTime.MinValue here and in CreatedOn.
        /// </summary>
        public DateTime LastUpdated { get; set; }
        public string LastUpdatedByFirstName { get; set; }
        public string LastUpdatedByLastName { get; set; }
        public DateTime CreatedOn { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string Email { get; set; }
    }
}

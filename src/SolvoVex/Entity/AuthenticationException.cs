using System;

namespace SolvoVex.Entity
{
    /// <summary>
    /// A refused sign-in: the user when one was found, else the name that was tried.
    /// </summary>
    public class AuthenticationException : Exception
    {
        public AuthenticationException(PartnerUser user, string message) : base(message)
        {
            User = user;
            Username = user?.LoginName;
        }

        public AuthenticationException(string username, string message) : base(message)
        {
            Username = username;
        }

        public PartnerUser User { get; }

        public string Username { get; }
    }
}

using SyleLioClassLib.Extensions;

namespace SyleLioClassLib.Database
{
    // Data access only the SOAP doors of the 008 site call (PribeRio, DalriTra, EventLogSyncServiceLib).

    public partial class InterfacePartnerUser
    {
        /// <summary>Set by FindPartnerUser: a password (PIN) reset is pending for the user found.</summary>
        public bool PinResetMode { get; private set; }

        /// <summary>The tenant's user by login name (GetLastError tells why when null).</summary>
        public TablePartnerUser FindPartnerUser(Connection conn, int partnerId, string loginName)
        {
            TablePartnerUser user = FindPartnerUserByLoginName(conn, partnerId, loginName);
            PinResetMode = user != null && !user.PasswordRecoveryToken.IsNullOrEmpty();
            if (user == null && LastError.IsNullOrEmpty())
            {
                LastError = "User not found: " + loginName;
            }

            return user;
        }

        /// <summary>Saves the user's [Login Password] (already in its stored form) and [Password Expiration Date].</summary>
        public bool UpdatePassword(Connection conn, TablePartnerUser user)
        {
            return Try(() => conn.Execute("UPDATE [PartnerUser] SET [Login Password]=@p0, [Password Expiration Date]=@p1 WHERE [Id]=@p2",
                user.LoginPassword, user.PasswordExpirationDate, user.Id) > 0);
        }
    }
}

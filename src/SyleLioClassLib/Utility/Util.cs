using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using SyleLioClassLib.Configuration;
using SyleLioClassLib.Database;

namespace SyleLioClassLib
{
    public static partial class Util
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>Seconds since 1970-01-01 UTC.</summary>
        public static long GetCurrentUnixTime()
        {
            return (long)(DateTime.UtcNow - Epoch).TotalSeconds;
        }

        /// <summary>A PIN (or password used as PIN) is 4 to 16 digits.</summary>
        public static bool IsPasswordPinOk(string pin)
        {
            return !string.IsNullOrEmpty(pin) && pin.Length >= 4 && pin.Length <= 16 && pin.All(char.IsDigit);
        }

        /// <summary>Whether a VPN/RADIUS login may set a new PIN (appSetting Server.AllowVpnResetPin).</summary>
        public static bool IsVpnResetPinAllowed()
        {
            return SyleLioConfiguration.GetConfigParameterBool("Server.AllowVpnResetPin", false);
        }

        /// <summary>The users a tenant's licence allows ([PartnerSettings].[Max Users]); null when it sets no cap (or for every tenant, -1).</summary>
        public static int? GetCurrentUserLicenseCount(int partnerId)
        {
            TablePartnerSettings settings = partnerId < 0 ? null : SyleLioConfiguration.GetPartnerSettings(partnerId);
            return settings == null || settings.MaxUsers == null || settings.MaxUsers <= 0 ? (int?)null : settings.MaxUsers;
        }

        /// <summary>Splits "DOMAIN\user" or "user@domain" into its domain and user name; a plain name has no domain (empty).</summary>
        public static void SplitDomain(string domainUser, out string domain, out string userName)
        {
            string text = domainUser ?? string.Empty;
            int backslash = text.IndexOf('\\');
            int at = text.LastIndexOf('@');
            if (backslash >= 0)
            {
                domain = text.Substring(0, backslash);
                userName = text.Substring(backslash + 1);
            }
            else if (at >= 0)
            {
                domain = text.Substring(at + 1);
                userName = text.Substring(0, at);
            }
            else
            {
                domain = string.Empty;
                userName = text;
            }
        }

        /// <summary>
        /// Whether a client address is in a list of addresses and ranges (as ValidateClientIp reads
        /// them); error tells why the client address could not be read.
        /// </summary>
        public static bool ValidateClientIpEx(string ipList, string clientIp, out string error)
        {
            // the client address must be one
            error = string.Empty;
            System.Net.IPAddress client;
            if (!System.Net.IPAddress.TryParse(clientIp ?? string.Empty, out client))
            {
                error = "Invalid client address: " + clientIp;
                return false;
            }
            return ValidateClientIp(ipList, clientIp);
        }

        /// <summary>Runs a statement (T-SQL turned into MariaDB's form) with a time limit in seconds; the rows it changed.</summary>
        public static int ExecSql(Connection conn, string sql, int timeoutSeconds)
        {
            conn.OpenConnection();
            using (MySqlConnector.MySqlCommand command = new MySqlConnector.MySqlCommand(Connection.MariaDbSql(sql), conn.SqlConn))
            {
                command.CommandTimeout = timeoutSeconds;
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>"First Last", or the login name when the user has no name.</summary>
        public static string CreateFullUserName(string firstName, string lastName, string loginName = null)
        {
            string name = ((firstName ?? string.Empty) + " " + (lastName ?? string.Empty)).Trim();
            if (name.Length == 0)
            {
                return loginName;
            }
            return name;
        }

        /// <summary>First and last name joined by the separator (the last name first when lastNameFirst).</summary>
        public static string CreateFullUserName(string firstName, string lastName, string separator, bool lastNameFirst)
        {
            // the two names in the order asked, without blanks around them
            string first = (firstName ?? string.Empty).Trim();
            string last = (lastName ?? string.Empty).Trim();
            if (lastNameFirst)
            {
                return (last + separator + first).Trim();
            }
            return (first + separator + last).Trim();
        }

        /// <summary>
        /// Checks a user's password with an LDAP bind to server ("host[:port][/base DN]"): userName is
        /// a DN, or a name bound as uid=NAME under the base DN. ldapPath gets the path bound to (and the
        /// directory's message when the bind fails), errorCode the directory's error code (49: wrong
        /// credentials). An empty password is refused, since LDAP takes it for an anonymous bind.
        /// </summary>
        public static bool AuthenticateLdapUser(string server, string userName, string password, ref string ldapPath, ref int errorCode)
        {
            // the base DN after the host, and the name to bind as
            string host = server ?? string.Empty;
            int slash = host.IndexOf('/');
            string baseDn = string.Empty;
            if (slash >= 0)
            {
                baseDn = host.Substring(slash + 1);
            }
            string bindName = userName;
            if (!userName.Contains("=") && baseDn.Length > 0)
            {
                bindName = "uid=" + userName + "," + baseDn;
            }
            ldapPath = "LDAP://" + host;
            if (string.IsNullOrEmpty(password))
            {
                errorCode = 49;
                return false;
            }

            try
            {
                // reading the entry makes the bind happen
                using (System.DirectoryServices.DirectoryEntry entry = new System.DirectoryServices.DirectoryEntry(ldapPath, bindName, password,
                    System.DirectoryServices.AuthenticationTypes.None))
                {
                    entry.RefreshCache();
                }
                errorCode = 0;
                return true;
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                errorCode = ex.ErrorCode;
                ldapPath += " " + ex.Message;
                return false;
            }
            catch (Exception ex)
            {
                // Mono's directory client throws an LdapException, whose ResultCode is the directory's code
                errorCode = ex.GetType().GetProperty("ResultCode")?.GetValue(ex) as int? ?? -1;
                ldapPath += " " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Signature of the links sent in SMS/voice messages: base64url(HMAC-SHA256 over
        /// "id|dt", keyed by the tenant's AuthServer password).
        /// </summary>
        public static string CreateSmsSignature(string id, TablePartner partner, string dt)
        {
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(partner?.AuthServerLoginPassword ?? string.Empty)))
            {
                byte[] hash = hmac.ComputeHash(Encoding.UTF8.GetBytes((id ?? string.Empty) + "|" + (dt ?? string.Empty)));
                return Convert.ToBase64String(hash).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            }
        }

        /// <summary>Checks a link's signature (compared in constant time).</summary>
        public static bool VerifySmsSignature(string id, TablePartner partner, string dt, string sig)
        {
            if (partner == null || string.IsNullOrEmpty(sig))
            {
                return false;
            }

            // every character is compared, whatever the first difference
            string expected = CreateSmsSignature(id, partner, dt);
            if (expected.Length != sig.Length)
            {
                return false;
            }
            int difference = 0;
            for (int index = 0; index < expected.Length; index++)
            {
                difference |= expected[index] ^ sig[index];
            }
            return difference == 0;
        }

        /// <summary>
        /// Splits a time of day kept as "H:M" on a 24-hour clock (an SSO policy's start and end
        /// times) into a 12-hour clock hour, the minute and whether it is after noon; "13:5" gives
        /// 1, 5, true and "12:0" gives 12, 0, true. Text that is no such time leaves the values as
        /// they are.
        /// </summary>
        public static void SplitTimeField(string timeField, ref short hour, ref short minute, ref bool afterNoon)
        {
            // the two numbers of "H:M"
            if (string.IsNullOrEmpty(timeField))
            {
                return;
            }
            string[] parts = timeField.Split(':');
            short hour24;
            short minuteOfHour;
            if (parts.Length != 2 || !short.TryParse(parts[0], out hour24) || !short.TryParse(parts[1], out minuteOfHour))
            {
                return;
            }

            // noon and later are after noon; hours 13 to 23 become 1 to 11, and 0 becomes 12
            afterNoon = hour24 >= 12;
            hour = (short)(hour24 % 12);
            if (hour == 0)
            {
                hour = 12;
            }
            minute = minuteOfHour;
        }
    }
}

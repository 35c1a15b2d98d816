/*
 * Checks a Windows user name and password by calling LogonUser with the network logon type, and
 * returns success together with a readable error message. The token that LogonUser returns is
 * closed right away and never used. The other two helpers read the identity of the user attached
 * to an ASP.NET page.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Web.UI;


using BellaFen.Extensions;

namespace BellaFen
{
    public class DomainAuthentication
    {
        const int LOGON32_PROVIDER_DEFAULT = 0;
        const int LOGON32_LOGON_NETWORK = 3;

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error read the failure code after a false return.
        /// </summary>
        [DllImport( "advapi32.dll", SetLastError = true )]
        public static extern bool LogonUser( string pszUsername,
            string pszDomain, string pszPassword,
            int dwLogonType, int dwLogonProvider,
            ref IntPtr phToken );

        [System.Runtime.InteropServices.DllImport("kernel32.dll",
            CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public extern static bool CloseHandle(IntPtr handle);

        /// <summary>
        /// SplitDomain separates the combined domain and user string, and the four-argument
        /// overload below does the check.
        /// </summary>
        public static bool AuthenticateUser(String domainuser, String password, out String errorMsg )
        {
            String sDomain;
            String sUserName;

            StringExtensions.SplitDomain( domainuser, out sDomain, out sUserName );

            return AuthenticateUser( sDomain, sUserName, password, out errorMsg ); 
        }

        public static bool AuthenticateUser(String domain, String user, String password, out String errorMsg)
        {
            IntPtr token = IntPtr.Zero;
            errorMsg = String.Empty;
            bool bAuthenticated = false;

            try
            {
                // Check for default domain when none is given. Best to you the netbios name.
                //
                if ( StringExtensions.IsNullOrEmpty( domain ) )
                {
                    // An empty domain is replaced by the local machine name, so the check runs
                    // against that machine's accounts.
                    domain = System.Environment.MachineName;
                }

                bAuthenticated = LogonUser(
                    user,
                    domain,
                    password,
                    LOGON32_LOGON_NETWORK,
                    LOGON32_PROVIDER_DEFAULT,
                    ref token);

                if (!bAuthenticated)
                {
                    // Only a false return reads the Win32 error; an exception instead sets a
                    // message and leaves the result false.
                    errorMsg = GetWindowsErrroMsg(Marshal.GetLastWin32Error());    
                }
            }
            catch (Exception exc)
            {
                errorMsg = "Exception impersonating user: " + exc.Message;
            }
            finally
            {
                // The finally block closes any token LogonUser handed back, even after an
                // exception.
                if ( token != IntPtr.Zero )
                {
                    CloseHandle( token );
                }
            }

            return bAuthenticated;
        }

        /// <summary>
        /// Code 1326 gets fixed wording; any other code is embedded, for example 5 gives "Login
        /// failed. code=5".
        /// </summary>
        public static String GetWindowsErrroMsg(int code)
        {
            switch (code)
            {
                case 1326: return "Login failed. Invalid domain, username, or password."; 
                default: return String.Format("Login failed. code={0}", code );
            }
        }

        /// <summary>
        /// Returns an empty string instead of null when the page has no user or identity.
        /// </summary>
        public static String GetWidowsUserIdentity(System.Web.UI.Page page)
        {
            if (page.User == null || page.User.Identity == null)
            {
                return String.Empty;
            }

            return page.User.Identity.Name;
        }

        /// <summary>
        /// Requires both a user and an identity reporting IsAuthenticated.
        /// </summary>
        public static Boolean IsWindowsUserAuthenitcated(System.Web.UI.Page page)
        {
            if (page.User == null)
            {
                return false;
            }

            return ((page.User.Identity != null) && page.User.Identity.IsAuthenticated);
        }
    }
}

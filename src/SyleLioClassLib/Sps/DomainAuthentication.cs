using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Web.UI;

namespace SyleLioClassLib.Sps
{
    /// <summary>
    /// Windows domain sign-in of the portal login: a network logon (Win32 LogonUser) checks the
    /// credentials, and the browser's Windows identity (integrated authentication) pre-fills the
    /// user name. Both need Windows: under Mono the logon call is missing and reports why.
    /// </summary>
    public static class DomainAuthentication
    {
        private const int LogonNetwork = 3;
        private const int ProviderDefault = 0;

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LogonUser(string userName, string domain, string password, int logonType, int logonProvider, out IntPtr token);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>Whether the domain accepts the user's password; errorMessage tells why not.</summary>
        public static bool AuthenticateUser(string domain, string userName, string password, out string errorMessage)
        {
            errorMessage = string.Empty;
            IntPtr token = IntPtr.Zero;
            try
            {
                // a network logon only checks the credentials
                if (LogonUser(userName, string.IsNullOrEmpty(domain) ? Environment.MachineName : domain, password, LogonNetwork, ProviderDefault, out token))
                {
                    return true;
                }
                errorMessage = new Win32Exception(Marshal.GetLastWin32Error()).Message;
                return false;
            }
            catch (Exception exception)
            {
                // no Win32 logon on this platform
                errorMessage = exception.Message;
                return false;
            }
            finally
            {
                if (token != IntPtr.Zero)
                {
                    CloseHandle(token);
                }
            }
        }

        /// <summary>The user name of the browser's Windows identity (without its domain); empty when the request carries none.</summary>
        public static string GetWidowsUserIdentity(Page page)
        {
            string name = page.User == null || page.User.Identity == null || !page.User.Identity.IsAuthenticated ? string.Empty : page.User.Identity.Name;
            int backslash = name.IndexOf('\\');
            return backslash < 0 ? name : name.Substring(backslash + 1);
        }
    }
}

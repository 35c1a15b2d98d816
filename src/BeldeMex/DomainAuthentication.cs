using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Web;

using System.DirectoryServices.AccountManagement;
using SyleLioClassLib.Extensions;

namespace BeldeMex
{
	/// <summary>
	/// Checks Windows domain credentials either through the Win32 logon call or through a directory
	/// context, and checks group membership.
	/// </summary>
	public class DomainAuthentication
	{
		private const int LOGON32_PROVIDER_DEFAULT = 0;
		/// <summary>
		/// A network logon only verifies the credentials; the token it returns is closed at once
		/// and never used to impersonate.
		/// </summary>
		private const int LOGON32_LOGON_NETWORK = 3;


		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern bool LogonUser(String pszUsername, String pszDomain, String pszPassword, int dwLogonType, int dwLogonProvider, ref IntPtr phToken);


		[DllImport("kernel32.dll", CharSet = CharSet.Auto)]
		public static extern bool CloseHandle(IntPtr handle);


		/* Based on the login attempt AuthenticateUser will return false on any failure such as
		 * invalid domain
		 * invalid username
		 * invalid password
		 * account is disabled
		 * account is expired
		 * user is a member of a group that has dissabled this type of logon
		  
		 * Any errors encounter while attempting to impersonate the user will also casue a false return value
		 */
		public static bool AuthenticateUser(string domain, string user, string password, out string errorMsg)
		{
			IntPtr tokenHandle = IntPtr.Zero;
			errorMsg = string.Empty;
			bool ret = false;

			try
			{
				// An empty domain makes the logon check a local account on this machine.
				if (domain.IsNullOrEmpty())
				{
					domain = Environment.MachineName;
				}

				// Attempt to impersonate user
				ret = LogonUser(user, domain, password, LOGON32_LOGON_NETWORK, LOGON32_PROVIDER_DEFAULT, ref tokenHandle);

				if (!ret)
				{
					// The Win32 error must be read right after the call; SetLastError on the
					// import keeps it from being overwritten.
					errorMsg = GetWindowsErrorMsg(Marshal.GetLastWin32Error());
				}
			}
			catch (Exception e)
			{
				errorMsg = "Exception impersonating user: " + e.Message;
			}
			finally
			{
				// The handle is closed even if an exception occurs after the logon succeeded, so
				// tokens do not leak.
				if (tokenHandle != IntPtr.Zero)
				{
					CloseHandle(tokenHandle);
				}
			}

			return ret;
		}


		/// <summary>
		/// Gives no Windows error code, so every rejected login gets the same generic message.
		/// </summary>
		public static bool AuthenticateUserEx(string domain, string user, string password, out string errorMsg)
		{
			errorMsg = string.Empty;
			bool valid = false;

			try
			{
				using (PrincipalContext context = new PrincipalContext(ContextType.Domain, domain))
				{
					valid = context.ValidateCredentials(user, password);
					if (!valid)
					{
						errorMsg = "Login failed. Invalid domain, username, or password.";
					}

					return valid;
				}
			}
			catch (Exception e)
			{
				errorMsg = "Exception impersonating user: " + e.Message;
			}

			return valid;
		}

		public static string CreateDisplayableUsername(string domain, string user)
		{
			return domain + "\\" + user;
		}


		/* List of common errors codes returned by AD
		 * http://msdn.microsoft.com/en-us/library/ms681382(VS.85).aspx
		 * ERROR_LOGON_FAILURE 1326 (0x52E)
			The user name or password is incorrect.
			ERROR_ACCOUNT_RESTRICTION 1327 (0x52F)
			At least one logon restriction (such as a specified logon time or server) is violated.
			User name and password are valid, but the account has either expired or has a logon hours restriction that prevents logon at this time.
			User name and password are valid, but the account is configured to prevent logon from this workstation.
			ERROR_ACCOUNT_DISABLED 1331 (0x533)
			The account currently is disabled.
			ERROR_PASSWORD_EXPIRED 1330 (0x532)
			The password for this account has expired. 
		*/ 
		private static string GetWindowsErrorMsg(int code)
		{
			// Codes not listed below keep this generic text with the raw number, for example
			// "Windows System Error=1909".
			string result = string.Format("Login failed. Windows System Error={0}. ", code);

			switch (code)
			{
				case 1326:
					result = "Login failed. Invalid domain, username, or password.";
					break;
				case 1329:
					result = "Login failed. This user isn't allowed to sign in to this computer.";
					break;
				case 1330:
					result = "Login failed. The password for this account has expired.";
					break;
				case 1331:
					result = "Login failed. This account is currently disabled.";
					break;
			}

			return result;
		}


		public static bool IsUserMemberOfGroup(string username, string groupName, string domain)
		{
			// The context and principals are disposed on return, and a null user or missing group returns false
			// instead of throwing.
			using (PrincipalContext context = new PrincipalContext(ContextType.Domain, domain))
			using (UserPrincipal user = UserPrincipal.FindByIdentity(context, username))
			{
				if (user == null)
				{
					return false; 
				}
				using (GroupPrincipal group = GroupPrincipal.FindByIdentity(context, groupName))
				{
					return group != null && user.IsMemberOf(group); 
				}
			}
		}
	}
}

using System;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;

namespace BeldeMex.SAML
{
    public partial class Logout : spCommonPage
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            lblCopy.Text = GetSystemMessage("frmCopyright");
            SetPageTitle();

            // Clear SAML session tracking for Single Logout
            var userId = GetCurrentUserId();
            SsoUtil.WriteDiagnosticTrace($"Logout.aspx: User logout initiated. UserId={userId ?? "(unknown)"}");

            // Cache cleanup is skipped when no login name was found, but the sign-out below still
            // runs.
            if (!string.IsNullOrEmpty(userId))
            {
                var sessionCount = ClearUserSamlSessions(userId);
                SsoUtil.WriteDiagnosticTrace($"Logout.aspx: Removed {sessionCount} SAML session(s) for user {userId}");
            }

            // ClearUserSamlSessions catches its own errors, so a cache failure never stops these
            // two calls from running.
            FormsAuthentication.SignOut();
            Session.Abandon();
            SsoUtil.WriteDiagnosticTrace("Logout.aspx: User logout completed");
        }

        /// <summary>
        /// Gets the current authenticated user's ID from the session
        /// </summary>
        private string GetCurrentUserId()
        {
            try
            {
                // Returns the login name, not a numeric id. It returns null when the session has
                // no spSession object, when that object has no current user, or when the read
                // throws, for example on a failed cast.
                if (Session[SyleLioClassLib.Models.spSession.SESSION_CONST] != null)
                {
                    return ((SyleLioClassLib.Models.spSession)Session[SyleLioClassLib.Models.spSession.SESSION_CONST]).CurrentUser?.LoginName;
                }
            }
            catch (Exception ex)
            {
                SsoUtil.WriteDiagnosticTrace($"Logout.aspx: Error getting current user ID: {ex.Message}");
            }
            return null;
        }

        /// <summary>
        /// Clears all SAML sessions for the specified user
        /// </summary>
        /// <param name="userId">The user ID whose sessions should be cleared</param>
        /// <returns>Number of sessions removed</returns>
        private int ClearUserSamlSessions(string userId)
        {
            // Returns the count reported by RemoveSessionsByUser, or 0 when either cache call
            // throws.
            try
            {
                // Get sessions for logging purposes
                var sessions = SyleLioClassLib.Utility.SamlRequestIdCache.GetSessionsByUser(userId);
                // The per-SP listing only feeds the trace; the removal below does not depend on
                // it.
                if (sessions.Count > 0)
                {
                    SsoUtil.WriteDiagnosticTrace($"Logout.aspx: User {userId} has {sessions.Count} active SAML session(s):");
                    foreach (var session in sessions)
                    {
                        SsoUtil.WriteDiagnosticTrace($"  - SP: {session.SpEntityId}, SessionIndex: {session.SessionIndex}");
                    }
                }

                // Remove all sessions for this user
                return SyleLioClassLib.Utility.SamlRequestIdCache.RemoveSessionsByUser(userId);
            }
            catch (Exception ex)
            {
                SsoUtil.WriteDiagnosticTrace($"Logout.aspx: Error clearing SAML sessions: {ex.Message}");
                return 0;
            }
        }

        private void SetPageTitle()
        {
            // Produces, for example, "Prefix : Logout", where the part before the colon comes from
            // the frmTitleIdentityProviderPrefix system message.
            Title = GetSystemMessage("frmTitleIdentityProviderPrefix") + " : Logout";
        }
    }
}

using System;
using System.Text;
using System.Web;
using System.Web.UI.WebControls;
using ElsaRix.DirectoryServices.Oidc;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Models;

namespace BeldeMex.Oidc
{
    /// <summary>
    /// The consent page OidcCallback.aspx sends a signed-in user to when the client asks for consent: it shows
    /// the client and the scopes it asks for. Allow records the grant and returns to the callback, which then
    /// issues the code; Deny returns access_denied to the client.
    /// </summary>
    public class OidcConsent : spCommonPage
    {
        protected Label lblTitle;
        protected Label lblInstructions;
        protected Label lblScopes;
        protected Button btnAllow;
        protected Button btnDeny;

        protected void Page_Load(object sender, EventArgs e)
        {
            SsoUtil.WriteDiagnosticTrace("OidcConsent.aspx: Page_Load Entry");

            // The page answers only a pending authorize request of a signed-in user.
            OidcAuthContext context;
            string subject;
            if (!TryGetPendingRequest(out context, out subject))
            {
                return;
            }

            // The client's name (its id when it has none) and the scopes it asks for.
            if (!IsPostBack)
            {
                TableOidcClient client = OidcCallback.LoadOidcClient(context);
                string clientName = client == null || client.ClientName.IsNullOrEmpty() ? context.ClientId : client.ClientName;
                lblTitle.Text = GetSystemMessage("frmTitleOidcConsent_aspxTitle");
                lblInstructions.Text = HttpUtility.HtmlEncode(string.Format(GetSystemMessage("frmTitleOidcConsent_aspxInstructions"), clientName));
                lblScopes.Text = HttpUtility.HtmlEncode(context.Scope);
                btnAllow.Text = GetSystemMessage("frmTitleOidcConsent_aspxButtonAllow");
                btnDeny.Text = GetSystemMessage("frmTitleOidcConsent_aspxButtonDeny");
            }
        }

        protected void btnAllow_Click(object sender, EventArgs e)
        {
            OidcAuthContext context;
            string subject;
            if (!TryGetPendingRequest(out context, out subject))
            {
                return;
            }

            // The grant covers the scopes of this request.
            TableOidcConsentGrant grant = new TableOidcConsentGrant
            {
                PartnerId = context.PartnerId,
                ClientId = context.ClientId,
                Subject = subject,
                GrantedScopes = context.Scope
            };
            Connection conn = new Connection();
            try
            {
                if (!conn.Connect(false))
                {
                    SsoUtil.WriteDiagnosticTrace("OidcConsent.aspx: database connect failed. " + conn.GetLastError());
                    WriteError(500, "The consent could not be recorded.");
                    return;
                }
                conn.OpenConnection();

                InterfaceOidcConsentGrant grantInterface = new InterfaceOidcConsentGrant();
                if (!grantInterface.AddConsentGrant(conn, grant))
                {
                    SsoUtil.WriteDiagnosticTrace("OidcConsent.aspx: AddConsentGrant failed. " + grantInterface.GetLastError());
                    WriteError(500, "The consent could not be recorded.");
                    return;
                }
            }
            finally
            {
                conn.CloseConnection();
                conn.Dispose();
            }

            // The callback now issues the code without asking again.
            context.ConsentGranted = true;
            SsoUtil.WriteLogInfo(null, CurrentUser(), SsoUtil.SsoInitiator.SP, AuditResultCode.Success, AuditSeverity.Information,
                "OIDC consent granted to client '" + context.ClientId + "' for scopes '" + context.Scope + "'.",
                "Domain=" + context.Domain + "|ClientId=" + context.ClientId, this);
            SsoUtil.WriteDiagnosticTrace("OidcConsent.aspx: consent recorded for client_id=" + context.ClientId + " subject=" + subject + ". Redirecting to OidcCallback.aspx.");
            Response.Redirect("~/Oidc/OidcCallback.aspx", false);
        }

        protected void btnDeny_Click(object sender, EventArgs e)
        {
            OidcAuthContext context;
            string subject;
            if (!TryGetPendingRequest(out context, out subject))
            {
                return;
            }

            // The request ends here: the client hears access_denied (RFC 6749 4.1.2.1) with its state.
            Session[OidcAuthContext.SessionKey] = null;
            StringBuilder url = new StringBuilder(context.RedirectUri);
            url.Append(context.RedirectUri.IndexOf('?') >= 0 ? "&" : "?");
            url.Append("error=access_denied");
            if (!context.State.IsNullOrEmpty())
            {
                url.Append("&state=").Append(HttpUtility.UrlEncode(context.State));
            }
            url.Append("&iss=").Append(HttpUtility.UrlEncode(context.Issuer));
            SsoUtil.WriteDiagnosticTrace("OidcConsent.aspx: consent denied for client_id=" + context.ClientId + " subject=" + subject + ".");
            Response.Redirect(url.ToString(), false);
        }

        /// <summary>
        /// The pending authorize request and the signed-in user's subject (login name, else e-mail, as the
        /// callback takes it); false, with the error written, when either is missing.
        /// </summary>
        private bool TryGetPendingRequest(out OidcAuthContext context, out string subject)
        {
            context = Session[OidcAuthContext.SessionKey] as OidcAuthContext;
            subject = null;
            if (context == null)
            {
                SsoUtil.WriteDiagnosticTrace("OidcConsent.aspx: no pending OIDC authorization context in session.");
                WriteError(400, "No pending OIDC authorization was found for this session.");
                return false;
            }

            TablePartnerUser user = CurrentUser();
            if (user == null)
            {
                SsoUtil.WriteDiagnosticTrace("OidcConsent.aspx: no authenticated session.");
                WriteError(401, "Authentication is required before consent can be given.");
                return false;
            }
            subject = user.LoginName.IsNullOrEmpty() ? user.Email : user.LoginName;
            return true;
        }

        /// <summary>The user of a session that passed the second factor, or null.</summary>
        private TablePartnerUser CurrentUser()
        {
            spSession session = Session[spSession.SESSION_CONST] as spSession;
            return session != null && session.OtpValidated ? session.CurrentUser : null;
        }

        private void WriteError(int statusCode, string message)
        {
            Response.Clear();
            Response.StatusCode = statusCode;
            Response.ContentType = "text/plain";
            Response.Write(message);
            Response.End();
        }
    }
}

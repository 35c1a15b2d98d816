/*
 * Sends a password or PIN recovery email to the address the visitor types in, without needing a
 * session. Page_Load sets the browser title on every request and the labels on first load,
 * choosing PIN wording when VPN reset PIN mode is on. btnSend_Click sets the culture from the
 * browser and rejects an empty address. It then builds a link to forgotpassword_recovery.aspx and
 * has the subdomain-aware auth server client send the mail from the account_setup text files. The
 * outcome appears as a single green or red banner.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Globalization;
using QuariVo;
using BellaFen.Extensions;
using System.DirectoryServices.AccountManagement;
using EO.Web;
using QRCoder;

namespace BellaFen
{
	public class ForgotPassword : spCommonPage
	{

    #region HtmlControls
    protected System.Web.UI.HtmlControls.HtmlHead Head1;
    protected System.Web.UI.HtmlControls.HtmlLink PageTitleIcon;
    protected System.Web.UI.HtmlControls.HtmlForm form1;
    #endregion

    protected System.Web.UI.WebControls.Label lblLeftContent;
    protected System.Web.UI.WebControls.ImageButton btnBack;
    protected System.Web.UI.WebControls.Label lblPageHeader;
    protected System.Web.UI.HtmlControls.HtmlGenericControl divMessageBar;
    protected System.Web.UI.WebControls.PlaceHolder phErrorMsgBox;
    protected System.Web.UI.WebControls.Label lblEmail;
    protected System.Web.UI.WebControls.TextBox tbxEmail;
    protected System.Web.UI.WebControls.Button btnSend;
    protected System.Web.UI.WebControls.Label lblCopy;

    protected void Page_Load(object sender, System.EventArgs e)
		{
            // Set on every request, postbacks included, because the page title is not kept in view
            // state.
            Title = (SyleLioConfiguration.IsVpnResetPinAllowed()) ? GetSystemMessage("frmTitlePrefix") + " :: " + GetSystemMessage("frmTitleForgotPasswordPin_aspx") : GetSystemMessage("frmTitlePrefix") + " :: " + GetSystemMessage("frmTitleForgotPassword_aspx");
            PageTitleIcon.Href = GetSystemMessage("frmPageTitleIcon");

            // Labels set here persist through view state on postbacks.
            if (!IsPostBack)
            {
                btnBack.ToolTip = GetSystemMessage("GEN_ButtonBack");
                lblEmail.Text = GetSystemMessage("frmTitleForgotPassword_aspxLabelEmail");

                if (SyleLioConfiguration.IsVpnResetPinAllowed())
                { 
                    btnSend.Text = GetSystemMessage("GEN_ButtonSendLoginPin");
                    lblPageHeader.Text = GetSystemMessage("frmTitleForgotPasswordPin_aspx");
                    lblLeftContent.Text = GetSystemMessage("frmTitleForgotPasswordPin_aspxLeftContentIntro", true);
                }
                else
                { 
                    lblPageHeader.Text = GetSystemMessage("frmTitleForgotPassword_aspx");
                    lblLeftContent.Text = GetSystemMessage("frmTitleForgotPassword_aspxLeftContentIntro", true);
                    btnSend.Text = GetSystemMessage("GEN_ButtonSendLogin");
                }
            }
    }

		protected void btnClose_Click(object sender, System.EventArgs e)
		{
			// Always goes to main.aspx, whether or not the visitor has a session.
			Response.Redirect("main.aspx", true);
    }

		protected void btnSend_Click(object sender, System.EventArgs e)
		{
            if (Request.UserLanguages != null && Request.UserLanguages.Length > 0)
            { 
                try
                {
                    // the first tag without its quality suffix (";q=0.8")
                    string language = Request.UserLanguages[0].Split(';')[0];
                    Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.CreateSpecificCulture(language);
                    Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(language);
                }
                catch (CultureNotFoundException)
                {
                    // a wildcard or unknown tag leaves the culture as it is
                }
            }
			// Only emptiness is checked here; whether the address is known or well formed is left
			// to SendRecoveryEmail.
			if (tbxEmail.Text.IsNullOrEmpty())
			{
				DisplayErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleForgotPasswordRecovery_aspxMsgEmailsInvalid"), System.Drawing.Color.Red);
				return;
			}

			try
			{
				AuthServerRestApi objApi = GetAuthServerApi(this.Context);

                string fromAddress = SyleLioConfiguration.DefaultFromEmailAddress;
				string fromName = SyleLioConfiguration.DefaultFromEmailName;
				// A missing template file reads as an empty string rather than failing the send.
				string messagebody =  ReadWebServerFile(Request, "forgot_password_body.txt");
				string Subject = ReadWebServerFile(Request, "forgot_password_subject.txt");
                // The link names the site by its configured address (Server.AppId, the site's origin), not by the Host the request came with.
                Uri siteUrl = SyleLioConfiguration.AppId.IsNullOrEmpty() ? Request.Url : new Uri(new Uri(SyleLioConfiguration.AppId), Request.Url.PathAndQuery);
                string RecoveryUrl = siteUrl.ToString().Replace("forgotpassword.aspx", "forgotpassword_recovery.aspx");

				// On success the visitor only sees that the mail was sent; any failure shows the
				// server's ErrorMsg in red.
				if (objApi.SendRecoveryEmail(tbxEmail.Text, fromAddress, fromName, Subject, messagebody, RecoveryUrl, SyleLioConfiguration.IsHtml()))
				{
					DisplayErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleForgotPassword_aspxLabelEmailSent"), System.Drawing.Color.Green);
				}
				else
				{
					DisplayErrorMsg(phErrorMsgBox, objApi.ErrorMsg, System.Drawing.Color.Red);
				}

			}
			catch (System.Exception ex)
			{
				// Exceptions from configuration, template reading or the server call all become
				// one red banner.
				DisplayErrorMsg(phErrorMsgBox, ex.Message, System.Drawing.Color.Red);
			}
		}
	}
}

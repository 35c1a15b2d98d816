/*
 * Lets a signed-in user change their password or, when VPN reset PIN mode is on, their PIN.
 * Page_Load sends visitors without a session to default.aspx after storing this page as the
 * quick-start target. On first load it fills the labels, and on postbacks it resets label colors.
 * btnAction_Click validates the form with CheckControls and proves the current password against
 * Active Directory or the auth server. It then has the auth server change the password and send
 * the mail built from the account_setup text files. Every close or back button goes through
 * GoBack, and SetPageTitle sets the PIN- or password-specific title and button text.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Web.UI;
using System.Collections;
using System.Text;
using System.Web;
using System.Web.UI.WebControls;
using QuariVo;
using BellaFen.Extensions;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;

namespace BellaFen
{
	public class ChangePassword : spCommonPage
	{

	#region HtmlFields
		protected System.Web.UI.HtmlControls.HtmlHead Head1;
		protected System.Web.UI.HtmlControls.HtmlLink PageTitleIcon;
		protected System.Web.UI.HtmlControls.HtmlForm form1;
	#endregion

		protected System.Web.UI.WebControls.Label lblLeftContent;
		protected System.Web.UI.WebControls.ImageButton btnBack;
		protected System.Web.UI.WebControls.Label lblPageHeader;
		protected System.Web.UI.HtmlControls.HtmlGenericControl divMessageBar;
		protected System.Web.UI.WebControls.PlaceHolder phErrorMsgBox;
		protected System.Web.UI.WebControls.Label lblLogin_Name;
		protected System.Web.UI.WebControls.TextBox tbxLogin_NameData;
		protected System.Web.UI.HtmlControls.HtmlTableRow showConfirmCurrent;
		protected System.Web.UI.WebControls.Label lblCurrentPassword;
		protected System.Web.UI.WebControls.TextBox tbxCurrentPassword;
		protected System.Web.UI.WebControls.Label lblNewPassword;
		protected System.Web.UI.WebControls.TextBox tbxNewPassword;
		protected System.Web.UI.WebControls.Label lblConfirmPassword;
		protected System.Web.UI.WebControls.TextBox tbxConfirmPassword;
		protected System.Web.UI.WebControls.Button btnAction;
		protected System.Web.UI.WebControls.Button btnClose;
		protected System.Web.UI.WebControls.Label lblCopy;

		protected void Page_Load(object sender, System.EventArgs e)
		{
			// With false, CheckSession returns true whenever a session exists, even if a password
			// change is pending, so a user sent here to change their password is not redirected
			// back to this same page in a loop.
			if (!CheckSession(false))
			{
				// The page name is kept in session so it outlives the redirect; Redirect with one
				// argument ends the response, so the return is reached only if it does not.
				Session["QuickStartPage"] =  "changepassword.aspx";
				Session["QuickStartParameters"] = string.Empty;
				Response.Redirect("default.aspx");
				return;
			}


			// Label text set on first load is carried across postbacks in view state, so it is not
			// rebuilt here on each request.
			if (!Page.IsPostBack)
			{

				btnBack.ToolTip = GetSystemMessage("GEN_ButtonBack");
				btnClose.Text = GetSystemMessage("GEN_ButtonClose");
				lblLogin_Name.Text = GetSystemMessage("frmTitleRegister_aspxLabelLoginName");
				lblLogin_Name.ToolTip = GetSystemMessage("GEN_ToolTipLoginName");
				if (SyleLioConfiguration.IsVpnResetPinAllowed())
				{
					// The true argument returns the intro text without HTML encoding, so markup in
					// the resource string is rendered.
					lblLeftContent.Text = GetSystemMessage("frmTitleChangePasswordPin_aspxLeftContentIntro", true);
					lblCurrentPassword.Text = GetSystemMessage("frmTitleChangePassword_aspxLblCurrentPin");
					lblNewPassword.Text = GetSystemMessage("frmTitleChangePassword_aspxLblNewPin");
					lblConfirmPassword.Text = GetSystemMessage("frmTitleChangePassword_aspxLblConfirmPin");
				}
				else
				{
					lblCurrentPassword.Text = GetSystemMessage("frmTitleChangePassword_aspxLblCurrentPassword");
					lblNewPassword.Text = GetSystemMessage("frmTitleChangePassword_aspxLblNewPassword");
					lblConfirmPassword.Text = GetSystemMessage("frmTitleChangePassword_aspxLblConfirmPassword");
					lblLeftContent.Text = GetSystemMessage("frmTitleChangePassword_aspxLeftContentIntro", true);
				}

				// SetControls reads and clears one-time session values, so it must run only on the
				// first load.
				SetControls();
			}
			else
			{
				// CheckControls may have turned these labels red on an earlier postback and view
				// state would keep that color; resetting them first means only this request's
				// errors are highlighted.
				lblConfirmPassword.ForeColor = System.Drawing.Color.Black;
				lblNewPassword.ForeColor = System.Drawing.Color.Black;
				lblCurrentPassword.ForeColor = System.Drawing.Color.Black;
			}
			// Runs on first loads and postbacks alike, because the page title is not kept in view
			// state.
			SetPageTitle();
		}

		protected void btnAction_Click(object sender, System.EventArgs e)
		{
			// The culture is set before any message lookup in this handler, so error texts follow
			// the first language the browser lists.
			if (Request.UserLanguages != null && Request.UserLanguages.Length > 0)
            { 
                try
                {
                    // the first tag without its quality suffix (";q=0.8")
                    string language = Request.UserLanguages[0].Split(';')[0];
                    Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.CreateSpecificCulture(language);
                    Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(language);
                }
                catch (System.Globalization.CultureNotFoundException)
                {
                    // a wildcard or unknown tag leaves the culture as it is
                }
            }

			try
			{
				// If the directory type lookup throws, UNKNOWN is kept, and then CheckControls
				// applies the PIN or password-strength rules, which it checks only for UNKNOWN.
				Constants.AuthenticationDirectory authenticationDirectory = Constants.AuthenticationDirectory.UNKNOWN;

				try
				{
					authenticationDirectory = SyleLioConfiguration.GetDirectoryEndpointType();
				}
				catch (Exception)
				{
				}

				// CheckControls has already shown its messages, so the handler only stops here.
				if (!CheckControls(authenticationDirectory))
				{
					return;
				}

                AuthServerRestApi objApi = GetAuthServerApi(this.Context);
                string fromAddress = SyleLioConfiguration.DefaultFromEmailAddress;
				string fromName = SyleLioConfiguration.DefaultFromEmailName;
				// ReadWebServerFile returns an empty string for a missing or unreadable file, so
				// the change still goes ahead with an empty body or subject.
				string messagebody = ReadWebServerFile(Request, "pw_change_body.txt");
				string Subject = ReadWebServerFile(Request, "pw_change_subject.txt");
				
				// For Active Directory, ChangeMyPasswordAd both proves the current password and
				// changes it in the directory, before the auth server is asked to change it too.
				if (authenticationDirectory == Constants.AuthenticationDirectory.AD)
				{
					string msg;
					if (!ChangeMyPasswordAd(m_ospSession.CurrentUser.LoginName, tbxCurrentPassword.Text, tbxNewPassword.Text, out msg))
					{
						DisplayErrorMsg(phErrorMsgBox, msg, System.Drawing.Color.Red);
						return;
					}
				}
				else
				{
					// The current password is checked as the sign-in checks it; an expired one (9105) or one with a
					// reset pending (9122) is still the right one.
					string sessionToken;
					Constants.AdminRoleEnum role;
					// Because of the &&, ErrorCode is only consulted when ValidateUser returns
					// false; a true result skips the error branch at once.
					if (!objApi.ValidateUser(m_ospSession.CurrentUser.LoginName, tbxCurrentPassword.Text, out sessionToken, out role) && objApi.ErrorCode != 9105 && objApi.ErrorCode != 9122)
					{
						DisplayErrorMsg(phErrorMsgBox, objApi.ErrorMsg, System.Drawing.Color.Red);
						return;
					}
				}

				// Reached for every directory type once the current password has been accepted;
				// the directory type is passed on to the server call.
				if (objApi.ChangeUserPassword(m_ospSession.CurrentUser.LoginName, tbxNewPassword.Text, fromAddress, fromName, Subject, messagebody, SyleLioConfiguration.IsHtml(),authenticationDirectory))
				{
					// On success the password fields and the action button are hidden and Close is
					// shown, so the form cannot be submitted again from this page.
					DisplayErrorMsg(phErrorMsgBox, SyleLioConfiguration.IsVpnResetPinAllowed() ? GetSystemMessage("frmTitleChangePassword_aspxMsgPinChanged"): GetSystemMessage("frmTitleChangePassword_aspxMsgPasswordChanged"), System.Drawing.Color.Green);
					lblConfirmPassword.Visible = false;
					lblNewPassword.Visible = false;
					lblCurrentPassword.Visible = false;
					tbxCurrentPassword.Visible = false;
					tbxConfirmPassword.Visible = false;
					tbxNewPassword.Visible = false;
					btnClose.Visible = true;
					btnAction.Visible = false;
				}
				else
				{
					DisplayErrorMsg(phErrorMsgBox, objApi.ErrorMsg, System.Drawing.Color.Red);
				}

			}
			catch (System.Exception ex)
			{
				// Any exception thrown while validating or changing, including from configuration
				// reads, ends up as a red banner with its message.
				DisplayErrorMsg(phErrorMsgBox, ex.Message, System.Drawing.Color.Red);
			}
			SetPageTitle();
		}

		protected void btnActionClose_Click(object sender, System.EventArgs e)
		{
			GoBack();
		}

		protected void btnBack_Click(object sender, System.Web.UI.ImageClickEventArgs e)
		{
			GoBack();
		}

		protected void btnClose_Click(object sender, System.EventArgs e)
		{
			GoBack();
		}


		/// <summary>
		/// Finds the account by SAM account name in the domain of the current machine context, then
		/// calls ChangePassword, which needs the old password and so acts as the check of it; Save
		/// commits the principal.
		/// </summary>
		private static bool ChangeMyPasswordAd(string userName, string currentPassword, string newPassword, out string msg)
		{
			msg = string.Empty;
			try
			{
                using (var pc = new PrincipalContext(ContextType.Domain))
                {
                    using (UserPrincipal user = UserPrincipal.FindByIdentity(pc, IdentityType.SamAccountName, userName))
                    {
                        if (user != null)
                        {
                            user.ChangePassword(currentPassword, newPassword);
                            user.Save();
                            return true;                        
                        }
                        else
                        {
                            return true;
                        }
                    }
                }

			}

			catch (PasswordException pex)
			{
				// A PasswordException gets the fixed complexity text ahead of its own message; any
				// other exception's message is passed on unchanged, and both paths return false.
				msg = "The new password does not meet the complexity requirements. " + pex.Message;

			}
			catch (System.Exception ex)
			{
				msg = ex.Message;
			}
			return false;
		}

		/// <summary>
		/// Collects every failed rule into one message so the user sees all problems at once; each
		/// failing field's label turns red, and false is returned after the banner is shown.
		/// </summary>
		private bool CheckControls(Constants.AuthenticationDirectory authenticationDirectory)
		{
			System.Text.StringBuilder msg = new System.Text.StringBuilder();

			// showConfirmCurrent is the row holding the current password box; when it is hidden,
			// both checks that involve the current password are skipped.
			if (showConfirmCurrent.Visible)
			{
				if (tbxCurrentPassword.Text.IsNullOrEmpty())
				{
					lblCurrentPassword.ForeColor = System.Drawing.Color.Red;
					msg.AppendLine((SyleLioConfiguration.IsVpnResetPinAllowed()) ? GetSystemMessage("frmTitleChangePassword_aspxMsgCurrentPinMissing") : GetSystemMessage("frmTitleChangePassword_aspxMsgCurrentPasswordMissing"));
				}
			}
			// string.Equals compares ordinally and case-sensitively, so two empty boxes pass this
			// check.
			if (!tbxNewPassword.Text.Equals(tbxConfirmPassword.Text))
			{
				lblConfirmPassword.ForeColor = System.Drawing.Color.Red;
				msg.AppendLine((SyleLioConfiguration.IsVpnResetPinAllowed()) ? GetSystemMessage("frmTitleChangePassword_aspxMsgPinsDoNotMatch") : GetSystemMessage("frmTitleChangePassword_aspxMsgPasswordsDoNotMatch"));
			}
			if (showConfirmCurrent.Visible && tbxNewPassword.Text.Equals(tbxCurrentPassword.Text))
			{
				tbxNewPassword.ForeColor = System.Drawing.Color.Red;
				msg.AppendLine((SyleLioConfiguration.IsVpnResetPinAllowed()) ? GetSystemMessage("frmTitleChangePassword_aspxMsgPinsAretheSame") : GetSystemMessage("frmTitleChangePassword_aspxMsgPasswordsAretheSame"));
			}
			// The PIN or strength rule runs only when the directory type is UNKNOWN; for AD and
			// any other known type this method leaves the new value unchecked.
			if (authenticationDirectory == Constants.AuthenticationDirectory.UNKNOWN)
			{
				if (SyleLioConfiguration.IsVpnResetPinAllowed())
				{
					if (!tbxNewPassword.Text.IsPinGood())
					{
						lblNewPassword.ForeColor = System.Drawing.Color.Red;
						int pinLen = SyleLioConfiguration.GetVpnResetPinLength();
						// The %1 placeholder gets the configured length, e.g. a PIN length of 6
						// turns the message into one naming 6.
						msg.AppendLine(GetSystemMessage("frmTitleChangePassword_aspxMsgInvalidPin").Replace("%1", pinLen.ToString()));
					}
				}

				else if (!tbxNewPassword.Text.IsPasswordStrong())
				{
					lblNewPassword.ForeColor = System.Drawing.Color.Red;
					msg.AppendLine(GetSystemMessage("frmTitleChangePassword_aspxMsgSmallPasssword"));
				}
			}

			if (msg.Length > 0)
			{
				DisplayErrorMsg(phErrorMsgBox, msg.ToString(), System.Drawing.Color.Red);
				return false;
			}
			return true;
		}

		private void GoBack()
		{
			// Redirect with true ends the response; holders of a session go to main.aspx, everyone
			// else to default.aspx.
			Response.Redirect (CheckSession(false) ? "main.aspx" : "default.aspx", true);

		}

		private void SetControls()
		{
			// ok here is the deal - we want to be able to use this page in anonymous mode. In order to do this we set some
			// session variables. 
			// Session("ChangePasswordo.aspx_IntialMessage").  An initial message to show.
			// Session("ChangePasswordo.aspx_IntialUser").  this is a User name.
			string IntialMessage = Session["ChangePasswordo.aspx_IntialMessage"] != null ? Session["ChangePasswordo.aspx_IntialMessage"].ToString() : string.Empty;
			// Each preset value is cleared right after it is read, so the message and the login
			// name appear only on the first load that follows.
			if (!IntialMessage.IsNullOrEmpty())
			{
				ArrayList msg = new ArrayList();
				msg.Add(IntialMessage);
				DisplayErrorMsg(phErrorMsgBox, msg, System.Drawing.Color.Green);
				Session["ChangePasswordo.aspx_IntialMessage"] = null;
			}

			string IntialLoginName = Session["ChangePasswordo.aspx_IntialUser"] != null ? Session["ChangePasswordo.aspx_IntialUser"].ToString() : string.Empty;
			if (!IntialLoginName.IsNullOrEmpty())
			{
				tbxLogin_NameData.Text = IntialLoginName;
				Session["ChangePasswordo.aspx_IntialUser"] = null;
				// A preset login name is shown read-only; with none, both the login label and its
				// box are hidden.
				tbxLogin_NameData.Enabled = false;
			}
			else
			{
				lblLogin_Name.Visible = false;
				tbxLogin_NameData.Visible = false;
			}

			if (!SyleLioConfiguration.IsVpnResetPinAllowed())
				return;

			// In PIN mode all three boxes are limited to the configured PIN length, e.g. 6 allows
			// at most six characters in each.
			int maxLen = SyleLioConfiguration.GetVpnResetPinLength();
			tbxCurrentPassword.MaxLength = maxLen;
			tbxConfirmPassword.MaxLength = maxLen;
			tbxNewPassword.MaxLength = maxLen;
		}

		private void SetPageTitle()
		{
			if (SyleLioConfiguration.IsVpnResetPinAllowed())
			{
				btnAction.Text = GetSystemMessage("GEN_ButtonChangePin");
				// The title reads as the product prefix, " :: ", then the page name, e.g. "Prefix
				// :: Change PIN".
				Title = GetSystemMessage("frmTitlePrefix") + " :: " +  GetSystemMessage("frmTitleChangePassword_aspx_Pin");
				lblPageHeader.Text = GetSystemMessage("frmTitleChangePassword_aspx_Pin");
			}
			else
			{
				btnAction.Text = GetSystemMessage("GEN_ButtonChangePassword");
				Title = GetSystemMessage("frmTitlePrefix") + " :: " +  GetSystemMessage("frmTitleChangePassword_aspx");
				lblPageHeader.Text = GetSystemMessage("frmTitleChangePassword_aspx");
			}
			lblCopy.Text = GetSystemMessage("frmCopyright");
			PageTitleIcon.Href = GetSystemMessage("frmPageTitleIcon");
		}
	}
}

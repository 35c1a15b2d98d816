/*
 * Runs the self-service password change for a session that has passed the OTP check. Page_Load
 * gates access, fills the labels and disables the form when the partner forbids changes.
 * btnLogin_Click opens a database connection, reloads the user and decrypts the stored password,
 * then hands off to ChangeUserPassword. That method validates the form, asks the auth server to
 * set the new password, sends an email notice, marks the session and audits before redirecting to
 * default.aspx. All feedback goes through the Set*Msg helpers, which render into one shared
 * placeholder.
 */
using System;
using System.Collections.Generic;
using System.Web.UI;
using SyleLioClassLib;
using SyleLioClassLib.Models;
using SyleLioClassLib.Configuration;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Crypto;
using SyleLioClassLib.Database;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Services.Notification;
using SyleLioClassLib.Services.Notification.Models;

namespace BeldeMex
{
	public partial class SyleLioChangePassword : spCommonPage
	{
		protected void Page_Load(object sender, EventArgs e)
		{
			CheckSession();

			// A session without a validated OTP is sent to the login page with default.aspx as its
			// return target; the true argument ends the response, so the rest of the page does not
			// run.
			if (!MOspSession.OtpValidated)
			{
				Response.Redirect("SSOLogin.aspx?ReturnURL=" + Server.UrlEncode("default.aspx"), true);
			}
			else
			{
				tbxUser_Name.Text = MOspSession.CurrentUser.LoginName.ToString();
				lblConfirmPassword.Text = GetSystemMessage("frmTitleIdentityProvider_aspxLabelConfirmPassword");
				lblNewPassword.Text = GetSystemMessage("frmTitleIdentityProvider_aspxLabelNewPassword");
				lblPassword.Text = GetSystemMessage("frmTitleIdentityProvider_aspxLabelCurrentPassword");
				btnLogin.Text = GetSystemMessage("frmTitleIdentityProvider_aspxButtonChange");
				btnCancel.Text = GetSystemMessage("GEN_ButtonClose");

				lblBuildDate.Text = ssoWebUtil.SetBuildDate();
				// Reset on every load so a red color left by a failed validation on an earlier
				// postback does not remain.
				lblNewPassword.ForeColor = System.Drawing.Color.Black;

				if (!IsPostBack)
				{
					SetInfoMsg(GetSystemMessage("frmTitleIdentityProvider_aspxEnterPasswords"));
				}

				// When the partner does not allow password changes, every input and the change
				// button are disabled and the page title is left unset; errMsg is not shown, a
				// fixed system message is used instead.
				if (!SsoUtil.IsChangePasswordAllowed(MOspSession.CurrentUser.PartnerId, out string errMsg))
				{
					tbxConfirmPassword.Enabled = false;
					tbxNewPassword.Enabled = false;
					tbxPassword.Enabled = false;
					btnLogin.Enabled = false;
					SetErrorMsg(GetSystemMessage("frmTitleIdentityProvider_aspxMsgOperationNotAllowed"));
				}
				else
				{
					SetPageTitle();
				}
			}
		}


		protected void btnCancel_Click(object sender, EventArgs e)
		{
			Response.Redirect("default.aspx", true);
		}


		protected void btnLogin_Click(object sender, EventArgs e)
		{
			InterfacePartnerSettings partnerSettingsInterface = new InterfacePartnerSettings();
			Connection conn = new Connection();

			try
			{
				// Connect(false) must succeed before OpenConnection; on failure only the
				// connection's last error is shown, and the finally block still closes and
				// disposes it.
				if (conn.Connect(false))
				{
					conn.OpenConnection();

					// Connect to key manager if enabled and decrypt password.
					KeyProviderInfo km = partnerSettingsInterface.GetKeyProviderInfo(conn, MOspSession.CurrentUser.PartnerId);

					// Get the user record from the database so we have the most updated info.
					InterfacePartnerUser ipu = new InterfacePartnerUser();
					TablePartnerUser user = ipu.GetPartnerUser(conn, MOspSession.CurrentUser.Id);

					if (user == null)
					{
						SetErrorMsg("Error changing password." + ipu.GetLastError());
						return;
					}

					// Decrypt the LoginPassword before checking.
					string userPassword = user.LoginPassword;

					// The stored value is decoded by key provider: LOCAL decrypts locally, NONE
					// keeps the stored text as is, and any other provider decrypts remotely. The
					// result is the plain current password that ValidateInputFields compares with
					// what the user typed.
					if (km.KeyProvider == KeyManagementProviderEnum.LOCAL)
					{
						userPassword = km.LocalDecVariableStringFromBase64(user.LoginPassword);
					}
					else if (km.KeyProvider != KeyManagementProviderEnum.NONE)
					{
						userPassword = km.RemoteDecVariableStringFromBase64(user.LoginPassword);
					}

					ChangeUserPassword(conn, userPassword);
				}
				else
				{
					SetErrorMsg("Error changing password. " + conn.GetLastError());
				}
			}
			catch (Exception ex)
			{
				SetErrorMsg("Error changing password. " + ex.Message);
			}
			finally
			{
				conn.CloseConnection();
				conn.Dispose();
			}
		}


		private bool ChangeUserPassword(Connection conn, string pw)
		{
			try
			{
				// Validation runs before the partner lookup, so a rejected form never reaches the
				// partner table or the auth server.
				if (!ValidateInputFields(pw))
				{
					return false;
				}

				// Get the partner record that this user belongs to in order to get the domain name associated with the user.
				InterfacePartner ip = new InterfacePartner();
				TablePartner partner = ip.GetPartner(conn, MOspSession.PartnerId);

				if (partner == null)
				{
					SetErrorMsg("Error changing password. " + ip.GetLastError());
					return false;
				}

				AuthServerApi api = new AuthServerApi();

				// The change counts as failed only when the call returns false and its ErrorCode
				// is not Success; a false return with a Success code falls through to the success
				// path. On failure the change button is disabled and a DatabaseError audit record
				// carrying the API message is written.
				if (!api.ChangeUserPassword(conn, partner, MOspSession.CurrentUser.LoginName.ToString(), string.Empty, string.Empty, string.Empty, string.Empty, tbxNewPassword.Text, true, AuthenticationDirectoryEnum.SP_LDAP, false) && api.ErrorCode != AuditResultCode.Success)
				{
					SetErrorMsg("Changing password failed. Error=" + api.ErrorMsg);
					btnLogin.Enabled = false;
					WriteAuditRecord(MOspSession.CurrentUser, AuditResultCode.DatabaseError.Code, AuditSeverity.GENERAL_ALERT, AuditAction.IdentityProviderLogin.Id, api.ErrorMsg);
					return false;
				}

				// Send email notification to the user that their password has been changed
				SendPasswordChangedNotification(conn);

				// Mark session so the change-password gate allows reaching the app
				Session["Password Changed"] = true;
				Session["Password Expired"] = null;

				// The redirect below passes true and ends the response, so this success audit has
				// to be written before it.
				WriteAuditRecord(MOspSession.CurrentUser, AuditResultCode.Success.Code, AuditSeverity.INFORMATIONAL, AuditAction.IdentityProviderLogin.Id, "User changed password.");

				Response.Redirect("default.aspx", true);
				return true;
			}
			catch (Exception e)
			{
				SetErrorMsg("Error changing password. " + e.Message);
			}

			return false;
		}


		/// <summary>
		/// Email failures are only written to the audit log as EmailSendError; both a failed result
		/// and any exception are caught here, so they never reach the user or undo the password
		/// change.
		/// </summary>
		private void SendPasswordChangedNotification(Connection conn)
		{
			try
			{
				NotificationService notificationService = new NotificationService();

				Dictionary<string, string> placeholders = new Dictionary<string, string>();

				// Use custom template for password change if configured, otherwise use default PASSWORD_CHANGED template
				string customTemplateName = SyleLioConfiguration.GetAppSetting("Saml2.PasswordChangedTemplateName");

				// An empty Saml2.PasswordChangedTemplateName setting becomes a null TemplateName;
				// the placeholder dictionary is sent empty and the single recipient is the email
				// held on the session user.
				NotificationRequest request = new NotificationRequest
				{
					PartnerId = MOspSession.CurrentUser.PartnerId,
					PartnerUserId = MOspSession.CurrentUser.Id,
					TemplateCode = NotificationTemplateEnum.PASSWORD_CHANGED,
					NotificationType = NotificationTransportEnum.EMAIL,
					Recipients = new List<string> { MOspSession.CurrentUser.Email },
					Placeholders = placeholders,
					IpAddressData = GetIpAddressData(),
					TemplateName = customTemplateName.IsNullOrEmpty() ? null : customTemplateName
				};

				NotificationResult result = notificationService.SendNotification(conn, request);

				if (!result.Success)
				{
					WriteAuditRecord(MOspSession.CurrentUser, AuditResultCode.EmailSendError.Code,
						AuditSeverity.ERROR, AuditAction.IdentityProviderLogin.Id,
						"Sending password change email notification to the user failed. Error=" + result.ErrorMessage);
				}
			}
			catch (Exception ex)
			{
				WriteAuditRecord(MOspSession.CurrentUser, AuditResultCode.EmailSendError.Code,
					AuditSeverity.ERROR, AuditAction.IdentityProviderLogin.Id,
					"Sending password change email notification to the user failed. Error=" + ex.Message);
			}
		}


		/// <summary>
		/// The four message helpers write to the same phErrorMsgBox and differ only in color: red
		/// for errors, white for info, yellow for warnings, green for success.
		/// </summary>
		protected void SetErrorMsg(string msg)
		{
			ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, msg, System.Drawing.Color.Red);
		}


		protected void SetInfoMsg(string msg)
		{
			ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, msg, System.Drawing.Color.White);
		}


		protected void SetWarningMsg(string msg)
		{
			ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, msg, System.Drawing.Color.Yellow);
		}


		protected void SetOkMsg(string msg)
		{
			ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, msg, System.Drawing.Color.Green);
		}


		private void SetPageTitle()
		{
			// Change page title.
			Title = GetSystemMessage("frmTitleIdentityProviderPrefix") + " : " + GetSystemMessage("frmTitleIdentityProvider_aspxMsgChangePassword");
		}


		/// <summary>
		/// Checks run in a fixed order and stop at the first failure, each setting a message and
		/// focus: new password present, current password present, current password equal to the
		/// decrypted stored one, new equal to confirm, then the strength or PIN rule, and last new
		/// different from current.
		/// </summary>
		private bool ValidateInputFields(string currentPassword)
		{
			// Make sure we have a new password.
			if (tbxNewPassword.Text.IsNullOrEmpty())
			{
				SetErrorMsg(GetSystemMessage("frmTitleIdentityProvider_aspxMsgNewPasswordBlank"));
				SetFocus(tbxNewPassword);
				lblNewPassword.ForeColor = System.Drawing.Color.Red;
				return false;
			}

			// Make sure we have a password.
			if (tbxPassword.Text.IsNullOrEmpty())
			{
				SetErrorMsg(GetSystemMessage("frmTitleIdentityProvider_aspxMsgPasswordBlank"));
				SetFocus(tbxPassword);
				lblNewPassword.ForeColor = System.Drawing.Color.Red;
				return false;
			}

			// Make sure the current password is correct.
			if (!tbxPassword.Text.Equals(currentPassword))
			{
				SetErrorMsg(GetSystemMessage("frmTitleIdentityProvider_aspxMsgPasswordInvalid"));
				SetFocus(tbxPassword);
				lblPassword.ForeColor = System.Drawing.Color.Red;
				return false;
			}

			// Make sure new password matches confirm password.
			if (!tbxNewPassword.Text.Equals(tbxConfirmPassword.Text))
			{
				SetErrorMsg(GetSystemMessage("frmTitleIdentityProvider_aspxMsgPasswordsDoNotMartch"));
				SetFocus(tbxNewPassword);
				lblNewPassword.ForeColor = System.Drawing.Color.Red;
				return false;
			}

			// Check pin or password.
			if (!ssoWebUtil.IsVpnResetPinAllowed())
			{
				if (!IsPasswordOk())
				{
					SetErrorMsg(GetSystemMessage("frmTitleChangePassword_aspxMsgSmallPasssword"));
					SetFocus(tbxNewPassword);
					return false;
				}
			}
			else
			{
				// When VPN reset PINs are allowed, the new value must pass the PIN rule instead of
				// the strength rule.
				if (!IsPinOk())
				{
					int pinLength = ssoWebUtil.GetVpnResetPinLength();
					// The template's %1 is replaced with the configured PIN length, so a length of
					// 6 yields a message naming 6; the alpha variant replaces it when letters are
					// allowed in the PIN.
					string allowableCharacters = GetSystemMessage("frmTitlePartnerUserDetailUpdate_aspxMsgInvalidPin").Replace("%1", pinLength.ToString());

					if (ssoWebUtil.GetVpnResetPinAllowAlpha())
					{
						allowableCharacters = GetSystemMessage("frmTitlePartnerUserDetailUpdate_aspxMsgInvalidAlphaPin").Replace("%1", pinLength.ToString());
					}

					SetErrorMsg(allowableCharacters);
					SetFocus(tbxNewPassword);
					lblNewPassword.ForeColor = System.Drawing.Color.Red;
					return false;
				}
			}

			// New password cannot be the same as the current password
			if (currentPassword.Equals(tbxNewPassword.Text))
			{
				SetErrorMsg(GetSystemMessage("frmTitleIdentityProvider_aspxMsgPasswordInvalid"));
				SetFocus(tbxPassword);
				lblNewPassword.ForeColor = System.Drawing.Color.Red;
				return false;
			}

			return true;
		}


		/// <summary>
		/// Uses the IsPasswordStrong extension and also turns the new-password label red on
		/// failure, which is why the caller does not set that color itself.
		/// </summary>
		private bool IsPasswordOk()
		{
			// Check password
			if (tbxNewPassword.Text.IsPasswordStrong())
			{
				return true;
			}
			else
			{
				lblNewPassword.ForeColor = System.Drawing.Color.Red;
			}

			return false;
		}


		private bool IsPinOk()
		{
			return ssoWebUtil.IsPinOk(tbxNewPassword.Text);
		}
	}
}

/*
 * Lets a partner's user request an account recovery email by entering an email address. The first
 * request takes the partner id and domain name handed over in session state, keeps them in view
 * state and clears the session partner id. Each postback restores both values into the _partnerId
 * and _domainName fields before a button handler runs. btnSend_Click looks up the user, checks the
 * partner's directory setting and the user's role, sends the email through
 * WebUtil.SendRecoveryEmail and writes audit records along the way.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

using SyleLioClassLib;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Utility;

namespace VelraVio
{
    public class ForgotPassword : spCommonPage
    {
        protected HtmlHead Head1;
        protected HtmlForm form1;
        protected PlaceHolder PlaceHolder1;
        protected Label lblEmail;
        protected TextBox tbxEmail;
        protected Button btnSend;
        protected Button btnClose;

        protected void Page_Load(object sender, EventArgs e)
        {
            Title = GetSystemMessage("frmTitlePrefix") + " :: " + GetSystemMessage("frmTitleForgotPassword_aspx");
            if (IsPostBack == false)
            {
                btnSend.Text = GetSystemMessage("GEN_ButtonSendLogin");
                btnClose.Text = GetSystemMessage("GEN_ButtonClose");
                lblEmail.Text = GetSystemMessage("frmTitleForgotPassword_aspxLabelEmail");

                // The page cannot work without the session partner id, so it redirects to
                // default.aspx; passing true ends the response there.
                if (Session["forgotpassword.aspx_PartnerId"] == null)
                {
                    Response.Redirect("default.aspx", true);
                    return;
                }

                string _domainName = (string)Session["forgotpassword.aspx_DomainName"];
                // The domain is stored trimmed and in lower case, so " Sales.Local " becomes
                // "sales.local". The partner id is then cleared from session, which makes this
                // handoff usable once, and later postbacks rely only on view state.
                ViewState["DomainName"] = _domainName.Trim().ToLower();
                ViewState["PartnerId"] = Session["forgotpassword.aspx_PartnerId"];
                Session["forgotpassword.aspx_PartnerId"] = null;
            }
            else
            {
                _domainName = (string)ViewState["DomainName"];
                // View state returns the boxed int stored on the first load, and the cast restores
                // the partner id for the button handlers.
                _partnerId = (int)ViewState["PartnerId"];
            }
        }
        protected void btnClose_Click(object sender, EventArgs e)
        {
            // Returns to default.aspx with the domain restored from view state as the d parameter.
            Response.Redirect("default.aspx?d=" + _domainName, true);
        }
        protected void btnSend_Click(object sender, EventArgs e)
        {
            // The thread culture follows the first browser language, so "de-DE;q=0.8" gives
            // "de-DE". CreateSpecificCulture turns a neutral tag such as "de" into a specific
            // culture for formatting, while the UI culture keeps the tag as given.
            if (Request.UserLanguages != null && Request.UserLanguages.Length > 0)
            {
                try
                {
                    // the first tag without its quality suffix (";q=0.8")
                    string language = Request.UserLanguages[0].Split(';')[0];
                    System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.CreateSpecificCulture(language);
                    System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(language);
                }
                catch (System.Globalization.CultureNotFoundException)
                {
                    // a wildcard or unknown tag leaves the culture as it is
                }
            }

            InterfacePartnerUser ifPartnerUser = new InterfacePartnerUser();
            Connection conn = new Connection();
            TablePartnerUser oUser = new TablePartnerUser();
            // The finally block closes the connection on every path, including the early returns
            // and the exception handler.
            try
            {
                if (conn.Connect(false))
                {
                    conn.OpenConnection();
                    oUser = ifPartnerUser.FindPartnerUserByEmail(conn, _partnerId, tbxEmail.Text);
                    // A null result means no user was found for this address. That case is audited
                    // without a user object.
                    if (oUser == null)
                    {
                        string msg = GetSystemMessage("frmTitleForgotPassword_aspxLabelUserNotFound");
                        DisplayFormErrorMsg(msg, System.Drawing.Color.Red, PlaceHolder1, false, true);
                        WriteAuditRecord(AuditAction.ForgotPassword, AuditResultCode.PartnerUserSendPasswordEmailFailed, AuditSeverity.Warning, msg);
                    }
                    else
                    {
                        InterfacePartnerSettings ifPartnerSettings = new InterfacePartnerSettings();
                        TablePartnerSettings _pSettings = ifPartnerSettings.FindPartnerSettingsByPartnerId(conn, _partnerId);
                        if (_pSettings == null)
                        {
                            // A partner without stored settings falls back to the default
                            // settings, so the directory check below always has an object to read.
                            _pSettings = ifPartnerSettings.GetDefaultSettings();
                        }
                        //Check if User Directory is set to Sylelio or not. If not then display no sylelio message and return.
                        short? authType = _pSettings.DirectoryAuthType;
                        // The recovery email is only offered when the auth type is 0. A null value
                        // compares as not equal to 0 and also takes this branch. This outcome is
                        // audited as a success at information level.
                        if (authType != 0) {
                            string msg = GetSystemMessage("frmTitleForgotPassword_aspxLabelNotSyleLio");
                            DisplayFormErrorMsg(msg, System.Drawing.Color.Red, PlaceHolder1, false, true);
                            WriteAuditRecord(AuditAction.ForgotPassword, AuditResultCode.Success, AuditSeverity.Information, msg, oUser);
                            return;
                        }
                        // Non-admin users get the same "user not found" text as an unknown
                        // address, shown in the same red colour.
                        if (SyleLioUserRoleUtility.IsUserAdmin(oUser) || SyleLioUserRoleUtility.IsUserHelpDeskSupport(oUser) || SyleLioUserRoleUtility.IsUserSuperAdmin(oUser))
                        {
                            // When sending fails, the method returns without showing a message or
                            // writing an audit record here.
                            if (!WebUtil.SendRecoveryEmail(conn, PlaceHolder1, _partnerId, oUser, this.Request, this)) {
                                return;
                            };

                            string msg = GetSystemMessage("frmTitleForgotPassword_aspxLabelEmailSent");
                            DisplayFormErrorMsg(msg, System.Drawing.Color.Green, PlaceHolder1, false, true);
                            WriteAuditRecord(AuditAction.ForgotPassword, AuditResultCode.Success, AuditSeverity.Information, msg, oUser);
                        }
                        else
                        {
                            string msg = GetSystemMessage("frmTitleForgotPassword_aspxLabelUserNotFound");
                            DisplayFormErrorMsg(msg, System.Drawing.Color.Red, PlaceHolder1, false, true);
                            // Unlike the unknown-address case, this audit record carries the user
                            // object.
                            WriteAuditRecord(AuditAction.ForgotPassword, AuditResultCode.PartnerUserSendPasswordEmailFailed, AuditSeverity.Warning, msg, oUser);
                            return;
                        }

                    }
                }
                else
                {
                    // When the connection cannot be made, the connection's last error text is
                    // shown and audited.
                    string msg = conn.GetLastError();
                    DisplayFormErrorMsg(msg, System.Drawing.Color.Red, PlaceHolder1, false, true);
                    WriteAuditRecord(AuditAction.ForgotPassword, AuditResultCode.PartnerUserSendPasswordEmailFailed, AuditSeverity.Warning, msg);
                    return;
                }
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
                DisplayFormErrorMsg(msg, System.Drawing.Color.Red, PlaceHolder1, false, true);
                // oUser is either the empty object created before the lookup or the lookup's
                // result, depending on where the exception occurred.
                WriteAuditRecord(AuditAction.ForgotPassword, AuditResultCode.PartnerUserSendPasswordEmailFailed, AuditSeverity.Critical, msg, oUser);
                return;
            }
            finally
            {
                conn.CloseConnection();
            }
        }
        /// <summary>
        /// These hold their defaults until Page_Load restores them from view state on postback.
        /// Button events run after Page_Load, so the handlers see the restored values.
        /// </summary>
        private string _domainName = string.Empty;
        private int _partnerId = -1;
    }
}

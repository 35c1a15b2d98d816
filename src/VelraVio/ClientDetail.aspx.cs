/*
 * Lets an admin add a partner record or edit an existing one, together with its server IP list,
 * its login 2FA methods, its encryption and license options and its API keys. On the first
 * request, Page_Load works out the partner id, keeps it in ViewState["PartnerId"], and calls
 * SetDataFields, which loads the partner and its settings and passes them to SetControls to fill
 * the form. On postbacks the id is read back from ViewState. btnAction_Click calls GetControls,
 * which validates the form, copies it into a TablePartner and builds the audit text; it then
 * updates or inserts the partner and writes an audit record. Deleting API keys takes two steps:
 * DeleteItems stores the chosen ids in the session and opens a dialog, and btnConfirm_Click then
 * deletes them.
 */
using System;
using System.Collections;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using SyleLioClassLib;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Utility;
using SyleLioClassLib.Database;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Configuration;
using VelraVio.utilities.eo;
using SyleLioClassLib.Extensions;
using KeyManagement = SyleLioClassLib.Database.KeyProviderInfo;
using Util = SyleLioClassLib.Util;

namespace VelraVio
{
    public partial class ClientDetail : spCommonPage
    {
        /* Fields */
        public bool IsUpdate
        {
            get
            {
                // A positive _id means update mode. The default of -1 means add mode, and 0 is
                // also treated as add.
                return _id > 0;
            }
        }

        /// <summary>
        /// Id of the partner being edited, or -1 in add mode. Instance fields are lost between
        /// requests, so Page_Load restores this from ViewState on every postback.
        /// </summary>
        private int _id = -1;
        /// <summary>
        /// Upper limit on characters in the server IP list box. GetControls cuts longer input to
        /// this length and rejects it.
        /// </summary>
        private const int MAXIPCHARS = 512;
        /// <summary>
        /// Stored when no 2FA box is checked, so that an empty choice is saved differently from an
        /// unset value. SetControls reads this value back as all boxes unchecked, while an empty
        /// value falls back to the configured defaults.
        /// </summary>
        private const string NO2FAMETHODS = "NONE";

        /* Functions */
        protected void Page_Load(object sender, EventArgs e)
        {
            // Runs on every request, postbacks included, before any control is touched.
            CheckSession(GetType().Name, SyleLioUserRoleUtility.GetAdminRoleList());

            // First request: find the partner, set the localized text and load the form. Postbacks
            // only restore _id and reset the colours.
            if (!IsPostBack)
            {
                // A super admin can open any partner. Id=-1 in the query string forces add mode;
                // otherwise the partner set in the session filter is edited; with neither, _id
                // keeps -1. Other admins are always given their own partner.
                if (SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser))
                {
                    if (Request.QueryString["Id"] == "-1")
                    {
                        _id = -1;
                    }
                    else if (Session["FilterPartnerId"] != null)
                    {
                        _id = (int)Session["FilterPartnerId"];
                    }
                }
                else
                {
                    _id = m_ospSession.PartnerId;
                }

                // Saved here so the postback branch and the click handlers work on the same
                // partner id.
                this.ViewState["PartnerId"] = _id;

                lblLast_Updated.Text = GetSystemMessage("frmTitleClientDetailAdd_aspxLabelLastUpdated");
                lblLast_Updated_By.Text = GetSystemMessage("frmTitleClientDetailAdd_aspxLabelLastUpdatedBy");

                lblPartner_Name.Text                    = GetSystemMessage("frmTitleClientDetailAdd_aspxLabelName");
                lblDomain_Name.Text                     = GetSystemMessage("frmTitleClientDetailAdd_aspxLabelDomainName");
                lblPrintedSerialNumberPrefix.Text       = GetSystemMessage("frmTitleClientDetailAdd_aspxLabelPrintedSerialNumberPrefix");

                chkboxSendOtpSms.Text       = GetSystemMessage("frmTitleClientDetailAdd_aspxLabelSendSmsOtp");
                chkboxSendOtpEmail.Text     = GetSystemMessage("frmTitleClientDetailAdd_aspxLabelSendEmailOtp");
                chkboxSendOtpVoice.Text     = GetSystemMessage("frmTitleClientDetailAdd_aspxLabelSendVoiceOtp");
                chkboxPushSmsQuestion.Text  = GetSystemMessage("frmTitleClientDetailAdd_aspxLabelPushSms");
                chkboxPushAppQuestion.Text  = GetSystemMessage("frmTitleClientDetailAdd_aspxLabelPushApp");
                chkboxPushVoice.Text        = GetSystemMessage("frmTitleClientDetailAdd_aspxLabelPushIvr");
                
                //Super Admin only: set serial number prefix as Read/Write
                if (!(SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser)))
                {
                    // GetControls only copies the prefix for super admins, so for others this box
                    // is shown but never saved.
                    tbxPrintedSerialNumberPrefixData.Enabled = false;
                }

                chkPerformIPValidate.Text = GetSystemMessage("frmTitleClientDetailAdd_aspxLabelServerIPAddress");

                // Installs that are not hosted show the license key text. Hosted installs show a
                // license type list instead. SetControls and GetControls branch on the same flag.
                if (!m_ospSession.HostedInstall)
                {
                    lblpdivLicenseKey.Text      = GetSystemMessage("frmTitleClientDetailAdd_aspxLabelpdivLicenseKey");
                    lblLicenseKey.Text          = GetSystemMessage("frmTitleClientDetailAdd_aspxlableLicenseKey");
                }
                else
                {
                    labelpdivLicenseType.Text   = GetSystemMessage("frmTitleClientDetailAdd_aspxLabelpdivLicenseType");
                    lblLicenseType.Text         = GetSystemMessage("frmTitleClientDetailAdd_aspxLabelLicenseType");
                }

                lblEncyptionType.Text = GetSystemMessage("frmTitleClientSettings_aspxLabelEncryption");

                lblpdivGeneralInfo.Text         = GetSystemMessage("frmTitleClientDetailAdd_aspxLabelDivGeneralInfo");
                lblpdivIPAuthentication.Text    = GetSystemMessage("frmTitleClientDetailAdd_aspxLabelDivIPAuthentication");
                lblpdivPortal2faMethods.Text    = GetSystemMessage("frmTitleClientDetailAdd_aspxLabelDivPortal2faMethods");
                lblpdivLoginCredentials.Text    = GetSystemMessage("frmTitleClientDetailAdd_aspxLabelDivLoginCredentials");
                lblpdivStatus.Text              = GetSystemMessage("frmTitleClientDetailAdd_aspxLabelDivStatus");

                btnClose.Text = GetSystemMessage("GEN_ButtonClose");
                btlClose.Text = GetSystemMessage("GEN_ButtonClose");

                hlpNewApiKey.Text = GetSystemMessage("GEN_LabelNewApplicationKey");
                hplDeleteSelected.Text = GetSystemMessage("GEN_DeleteSelected");

                // Column 0 gets a select-all checkbox that calls the page script check_all. Column
                // 1 gets the edit and delete icon format, built around the {0} placeholder. Column
                // 2 holds the description that DeleteItems reads from Cells[2].
                Grid1.Columns[0].HeaderText = "<input type=\"checkbox\" onclick=\"check_all();\" />";
                Grid1.Columns[1].DataFormat = GridActionUtil.BuildGridIconAction(GridActionUtil.EDIT_DELETE_GRID_ACTIONS, "{0}");
                Grid1.Columns[1].HeaderText = GetSystemMessage("GEN_LabelGridAction");
                Grid1.Columns[2].HeaderText = GetSystemMessage("GEN_LabelApiKeyDescription");
                Grid1.Columns[3].HeaderText = GetSystemMessage("GEN_LabelApiKeyIdentifier");
                Grid1.Columns[4].HeaderText = GetSystemMessage("GEN_LabelApiKeyLastUsedOn");
                Grid1.Columns[4].DataFormat = m_ospSession.DateTimeGridColumnDataFormat;

                // Only a saved partner has API keys to list.
                if (IsUpdate)
                {
                    BuildPartnerApiGrid();
                }

                // Fills the form from the stored partner, or with add-mode defaults. This call may
                // itself change _id.
                SetDataFields(_id);
            }
            else
            {
                // GetControls may have turned these red on the previous submit. They are reset
                // before the handlers validate again.
                lblPrintedSerialNumberPrefix.ForeColor = Color.Black;
                lblDomain_Name.ForeColor = Color.Black;
                lblPrintedSerialNumberPrefix.ForeColor = Color.Black;
                lblPartner_Name.ForeColor = Color.Black;
                tbxServerIPAddress.ForeColor = Color.Black;
                chkPerformIPValidate.ForeColor = Color.Black;
                // Restores the id saved on the first request or after a successful insert.
                _id = (int)this.ViewState["PartnerId"];
            }

            // Runs on every request so the tab, title and button text follow the current IsUpdate.
            SetPageTitle();
        }



        /// <summary>
        /// Saves the form. With a known _id it reloads the partner, lays the form values over it
        /// and updates it. With -1 it builds a new partner with default settings, default SSO
        /// settings and the chosen encryption provider, and inserts it. If GetControls rejects the
        /// form, nothing is written, because GetControls has already shown its message.
        /// </summary>
        protected void btnAction_Click(object sender, EventArgs e)
        {
            var conn = new Connection();
            InterfacePartner partnerInterface = new InterfacePartner();
            InterfacePartnerSettings partnerSettingsInterface = new InterfacePartnerSettings();
            var partner = new TablePartner();
            // Starts as Add and is switched to Update only on the update path, so the audit record
            // names the right action.
            var auditAction = AuditObjectAction.Add;

            try
            {
                if (conn.Connect(false))
                {
                    conn.OpenConnection();

                    if (_id != -1)
                    {
                        // Loading the stored record first means that fields the form does not edit
                        // keep their values when the record is written back.
                        partner = partnerInterface.GetPartner(conn, _id);

                        if (partner == null)
                        {
                            DisplayFormErrorMsg(partnerInterface.GetLastError(), Color.Red, phErrorMsgBoxLocal);
                            return;
                        }
                        else
                        {
                            string auditChanges;

                            // GetControls both validates the form and copies it into partner. On
                            // false it has already shown its own error, and the update is skipped.
                            if (GetControls(partner, out auditChanges))
                            {
                                auditAction = AuditObjectAction.Update;

                                bool isUpdated = partnerInterface.UpdatePartner(conn, partner);

                                if (isUpdated)
                                {
                                    AddToastSuccessMessage(this.Page, GetType(), GetSystemMessage("ClientUpdateSucceeded"));
                                    WriteModifiedObjectAuditRecord(conn, partner.Id, AuditResultCode.Success, AuditSeverity.Informational, AuditObjectType.Partner, auditAction, partner.PartnerName, auditChanges);
                                    lblPageHeader.Text = GetSystemMessage("frmTitleClientDetailUpdate_aspxLabelUpdateClient").Replace("%1", partner.PartnerName);
                                }
                                else
                                {
                                    AddToastErrorMessage(this.Page, GetType(), GetSystemMessage("ClientUpdateFailed"));
                                    WriteModifiedObjectAuditRecord(conn, partner.Id, AuditResultCode.DatabaseError, AuditSeverity.Critical, AuditObjectType.Partner, auditAction, partner.PartnerName, partnerInterface.GetLastError());
                                    return;
                                }
                            }
                        }
                    }
                    else
                    {
                        string auditChanges;

                        if (GetControls(partner, out auditChanges))
                        {
                            // The encryption provider is chosen only here, on insert. The same
                            // list value builds the key provider and is stored in the default
                            // settings. The SSO defaults use that provider and the domain name
                            // that GetControls has just set.
                            TablePartnerSettings defaultSettings    = partnerSettingsInterface.GetDefaultSettings();
                            KeyManagement keyManagement             = new KeyManagement((KeyManagementProviderEnum)ddlEncryptionType.SelectedValue.ToInt16());
                            defaultSettings.EncyptionType           = ddlEncryptionType.SelectedValue.ToInt16();
                            InterfacePartnerSsoSettings ssoInerface = new InterfacePartnerSsoSettings();
                            var ssoSettings                         = ssoInerface.GetDefaultSettings(keyManagement, partner.DomainName);

                            // After a successful insert, partner.Id is read below as the new
                            // partner's id.
                            bool isInserted = partnerInterface.InsertPartner(conn, keyManagement, partner, defaultSettings, ssoSettings);

                            if (isInserted)
                            {
                                AddToastSuccessMessage(this.Page, GetType(), GetSystemMessage("ClientAddSucceeded"));

                                _id = partner.Id;

                                // Switches the page to update mode. ViewState keeps the new id for
                                // later postbacks, and the session filter makes it the partner
                                // Page_Load opens for a super admin.
                                this.ViewState["PartnerId"] = _id;
                                Session["FilterPartnerId"] = _id;

                                // Runs after _id changes, so the title and buttons switch from Add
                                // to Update and the form reloads from the saved record.
                                SetPageTitle();
                                SetDataFields(_id);

                                WriteModifiedObjectAuditRecord(conn, _id, AuditResultCode.Success, AuditSeverity.Informational, AuditObjectType.Partner, auditAction, partner.PartnerName, auditChanges);
                                lblPageHeader.Text = GetSystemMessage("frmTitleClientDetailUpdate_aspxLabelUpdateClient").Replace("%1", partner.PartnerName);
                            }
                            else
                            {
                                AddToastErrorMessage(this.Page, GetType(), GetSystemMessage("ClientAddFailed"));
                                // _id is still -1 here because the insert failed.
                                WriteModifiedObjectAuditRecord(conn, _id, AuditResultCode.DatabaseError, AuditSeverity.Critical, AuditObjectType.Partner, auditAction, partner.PartnerName, partnerInterface.GetLastError());
                            }
                        }
                    }

                    // Runs after either path, even when GetControls rejected the form. It shows
                    // whatever the partner object in memory holds.
                    tbxLast_Updated.Text = partner.LastUpdated.ConvertServerTimeToLocalTime(m_ospSession.TimeZone).ToString(CultureInfo.CurrentCulture);
                    tbxLast_Updated_By.Text = Util.CreateFullUserName(partner.LastUpdatedByFirstName, partner.LastUpdatedByLastName);

                }
                else
                {
                    // The connection could not be made, so nothing was read or saved.
                    AddToastErrorMessage(this.Page, GetType(), GetSystemMessage("ClientUpdateFailed"));
                }
            }
            catch (Exception)
            {
                // Any exception during the save gets the same general failure message. The
                // exception text is not shown.
                AddToastErrorMessage(this.Page, GetType(), GetSystemMessage("ClientUpdateFailed"));
            }
            finally
            {
                // Also runs after the early returns above.
                conn.CloseConnection();
            }

            SetPageTitle();
            return;
        }

        protected void btnClose_Click(object sender, EventArgs e)
        {
            // Super admins go back to the client list. Other admins, who only work with their own
            // partner, go home.
            Response.Redirect(SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser) ? "clients.aspx" : "home.aspx");
        }

        /// <summary>
        /// Second step of deleting: removes the key ids and audit descriptions that DeleteItems
        /// stored in the session for partner _id. The grid is then rebound so its rows match the
        /// database whether or not the delete succeeded.
        /// </summary>
        protected void btnConfirm_Click(object sender, EventArgs e)
        {
            string errMsg;

            if (WebUtil.DeleteItems(DeleteDialogItemEnum.ApiKeyPartnerIdentifier, _id, (ArrayList)Session["DeletedPartnerKeyIds"], (ArrayList)Session["DeleteDeviceAudit"], false, out errMsg, this))
            {
                AddToastSuccessMessage(this.Page, GetType(), GetSystemMessage("ApiKeysDeletedSuccessfully"));
            }
            else
            {
                AddToastErrorMessage(this.Page, GetType(), GetSystemMessage("ApiKeysDeleteFailed"));
            }
            BuildPartnerApiGrid();
        }

        protected void chkboxSendOtpEmail_CheckedChanged(object sender, EventArgs e)
        {
        }

        protected void chkPerformIPValidate_CheckedChanged(object sender, EventArgs e)
        {
            // GetControls ignores the box while validation is off and stores no list.
            tbxServerIPAddress.Enabled = chkPerformIPValidate.Checked;
        }

        protected void hplDeleteSelected_Click(object sender, EventArgs e)
        {
            DeleteItems();
        }

        /// <summary>
        /// Handles commands raised from the grid's icons. New and Edit pass the key id to
        /// clientdetailkeys.aspx through Session["ApiKeyId"], where -1 stands for a new key. Delete
        /// opens the confirmation for a single row.
        /// </summary>
        protected void scriptEvent_Command(object sender, CommandEventArgs e)
        {
            int id = e.CommandArgument.ToString().ToInt32();

            if (e.CommandName.Equals("New", StringComparison.OrdinalIgnoreCase))
            {
                Session["ApiKeyId"] = -1;
                // Passing true ends the request here, so no later code runs.
                Response.Redirect("clientdetailkeys.aspx", true);
            }
            else if (e.CommandName.Equals("Edit", StringComparison.OrdinalIgnoreCase))
            {
                Session["ApiKeyId"] = id;
                Response.Redirect("clientdetailkeys.aspx", true);
            }
            else if (e.CommandName.Equals("Delete", StringComparison.OrdinalIgnoreCase))
            {
                // An id of 0 is ignored: nothing is queued and no dialog opens.
                if (id == 0) { return; }
                DeleteItems(id);
            }
        }

        /// <summary>
        /// Binds the grid to the first table of partner _id's API key data. It opens its own
        /// connection and closes it in finally, and reports failures as a toast instead of
        /// throwing.
        /// </summary>
        private void BuildPartnerApiGrid()
        {
            Connection conn = new Connection();

            try
            {
                if (conn.Connect(false))
                {
                    conn.OpenConnection();

                    DataSet apiKeyDs = IsUpdate ? WebUtil.BuildApiKeyGrid(conn, _id, this) : new DataSet();

                    Grid1.DataSource = apiKeyDs.Tables[0];
                    Grid1.DataBind();
                }
                else
                {
                    AddToastErrorMessage(this.Page, GetType(), GetSystemMessage("GetAccountFailed"));
                }

            }
            catch (Exception)
            {
                AddToastErrorMessage(this.Page, GetType(), GetSystemMessage("GetAccountFailed"));
            }
            finally
            {
                conn.CloseConnection();
            }
        }

        /// <summary>
        /// Builds the delete confirmation and stores the pending ids in the session. Nothing is
        /// deleted until btnConfirm_Click runs. A row's apiKeyId is used on its own; without it the
        /// checked rows are.
        /// </summary>
        private void DeleteItems(int? apiKeyId = null)
        {
            // Nothing checked and no single row given: show an error and open no dialog.
            if (Grid1.CheckedItems.Length == 0 && !apiKeyId.HasValue)
            {
                DisplayFormErrorMsg(GetSystemMessage("frmTitleAudit_aspxMsgNoItemsChecked"), Color.Red, phErrorMsgBoxLocal);
                return;
            }

            ArrayList deleteItems   = new ArrayList();
            ArrayList auditInfo     = new ArrayList();

            // Each description is HTML-encoded before it is appended, because the label text is
            // rendered as markup with <br/> line breaks.
            StringBuilder sb = new StringBuilder(GetSystemMessage("DeleteConfirmationMessage").Replace("%1", "application keys")).Append("<br/><br/>");

            // Starts at -1 so the first row counts as 0. Only the first ten checked rows are
            // listed, but every checked row is queued. For example, with 13 checked the overflow
            // line is added once at loopCount 10 and shows 13 - 10 = 3, and all 13 ids are stored.
            int loopCount   = -1;
            // Counted before the loop so the overflow line can report how many rows were not
            // listed.
            int totalItems  = Grid1.CheckedItems.Length;

            foreach (EO.Web.GridItem item in Grid1.CheckedItems)
            {
                // A row's own delete icon names the one key to delete; the checked rows are left out.
                if (apiKeyId.HasValue)
                {
                    break;
                }
                loopCount++;
                deleteItems.Add(item.Key.ToInt32());
                // Cells[2] is the description column. Its value goes to the audit list and, for
                // the first ten rows, to the prompt.
                auditInfo.Add(item.Cells[2].Value);
                if (loopCount < 10)
                {
                    sb.Append(HttpUtility.HtmlEncode(Convert.ToString(item.Cells[2].Value))).Append("<br/>");
                }
                else if (loopCount == 10)
                {
                    sb.Append(GetSystemMessage("ConfirmationOverflowMessage")).Append("<br/>").Replace("%1", (totalItems - loopCount).ToString());
                }
            }
            // Single-row delete: the loop above stopped at once, so the grid rows are searched by
            // key to find the description. The id is queued even if no row matches, and the audit
            // list then stays empty.
            if (deleteItems.Count == 0 && apiKeyId.HasValue)
            {
                foreach (EO.Web.GridItem item in Grid1.Items)
                {
                    if ((apiKeyId == item.Key.ToInt32()))
                    {
                        sb.Append(HttpUtility.HtmlEncode(Convert.ToString(item.Cells[2].Value))).Append("<br/>");
                        auditInfo.Add(item.Cells[2].Value);
                        break;
                    }
                }
                deleteItems.Add(apiKeyId.Value);
            }

            // Passes both lists to btnConfirm_Click through the session. Each call replaces them,
            // so only the items in the latest prompt are deleted.
            Session["DeletedPartnerKeyIds"] = deleteItems;
            Session["DeleteDeviceAudit"] = auditInfo;

            lblMessage.Text = sb.ToString();
            lblConsequencesMessage.Text = GetSystemMessage("frmTitleClientDetailAdd_aspxLabelConfirmConsequences");
            // Sets the delete dialog to be open when the page renders.
            dialogDelete.InitialState = EO.Web.DialogState.Opened;
        }

        /// <summary>
        /// Turns the six method checkboxes into a comma-separated list of codes in a fixed order.
        /// For example, with SMS and push app checked it returns "SENDSMS,PUSHAPP". The audit text
        /// records every box, checked or not. With nothing checked it returns the NONE marker
        /// instead of an empty string.
        /// </summary>
        private string Get2FaLoginMethods(out string auditAuthMethods)
        {
            auditAuthMethods = string.Empty;

            string loginMethods = string.Empty;
            var sb = new StringBuilder();

            if (chkboxSendOtpSms.Checked)
            {
                loginMethods = "SENDSMS";
            }

            sb.Append(FormatAuditModificationChangeItem(chkboxSendOtpSms.Text + ":", chkboxSendOtpSms.Checked));

            if (chkboxSendOtpEmail.Checked)
            {
                // A comma is added only when a code already comes before it, so the list never
                // starts with a comma.
                loginMethods += loginMethods.Length > 0 ? "," : "";
                loginMethods += "SENDEMAIL";
            }
            sb.Append(FormatAuditModificationChangeItem(chkboxSendOtpEmail.Text + ":", chkboxSendOtpEmail.Checked));

            if (chkboxSendOtpVoice.Checked)
            {
                loginMethods += loginMethods.Length > 0 ? "," : "";
                loginMethods += "SENDVOICE";
            }
            sb.Append(FormatAuditModificationChangeItem(chkboxSendOtpVoice.Text + ":", chkboxSendOtpVoice.Checked));

            if (chkboxPushSmsQuestion.Checked)
            {
                loginMethods += loginMethods.Length > 0 ? "," : "";
                loginMethods += "PUSHSMSQUESTION";
            }

            sb.Append(FormatAuditModificationChangeItem(chkboxPushSmsQuestion.Text + ":", chkboxPushSmsQuestion.Checked));

            if (chkboxPushAppQuestion.Checked)
            {
                loginMethods += loginMethods.Length > 0 ? "," : "";
                loginMethods += "PUSHAPP";
            }

            sb.Append(FormatAuditModificationChangeItem(chkboxPushAppQuestion.Text + ":", chkboxPushAppQuestion.Checked));

            if (chkboxPushVoice.Checked)
            {
                loginMethods += loginMethods.Length > 0 ? "," : "";
                loginMethods += "PUSHVOICE";
            }

            sb.Append(FormatAuditModificationChangeItem(chkboxPushVoice.Text + ":", chkboxPushVoice.Checked));

            auditAuthMethods = sb.ToString();

            return (!loginMethods.IsNullOrEmpty()) ? loginMethods : NO2FAMETHODS;
        }

        /// <summary>
        /// Validates the form and copies it into partner, building audit text from the new values.
        /// When a check fails it shows a message, may turn the field red, and returns false;
        /// newSettings then stays empty, and partner may already hold some of the new values.
        /// Fields are checked in this order: IP list length, domain, name, prefix, then prefix
        /// uniqueness for super admins.
        /// </summary>
        private bool GetControls(TablePartner partner, out string newSettings)
        {
            var sb = new StringBuilder();

            newSettings = sb.ToString();

            tbxPrintedSerialNumberPrefixData.ForeColor = Color.Black;

            //IP Authentication
            partner.PartnerName = tbxPartner_Name.Text.Trim();
            var ipAddrLength = tbxServerIPAddress.Text.Length;

            if (chkPerformIPValidate.Checked
                && !tbxServerIPAddress.Text.IsNullOrEmpty())
            {
                // Text longer than 512 characters is cut to 512, then back to the last carriage
                // return so no partial line is left, and the form is rejected. For example, 530
                // characters with the last \r at index 500 leave 500 characters in the box for the
                // user to submit again.
                if (ipAddrLength > MAXIPCHARS)
                {
                    ipAddrLength = MAXIPCHARS;

                    var tmp = tbxServerIPAddress.Text.Trim().Substring(0, ipAddrLength);
                    var endChar = tmp.LastIndexOf('\r');
                    tbxServerIPAddress.Text = endChar != -1 ? tmp.Substring(0, endChar) : tmp;
                    DisplayFormErrorMsg(GetSystemMessage("frmTitleClientDetailUpdate_aspxMsgTooManyIPs"), Color.Red, phErrorMsgBoxLocal);
                    tbxServerIPAddress.ForeColor = Color.Red;
                    chkPerformIPValidate.ForeColor = Color.Red;
                    return false;
                }
                partner.ServerIPList = tbxServerIPAddress.Text;

                // The audit text shows the lines separated by commas. The stored list keeps its
                // line breaks.
                sb.Append(FormatAuditModificationChangeItem(chkPerformIPValidate.Text, tbxServerIPAddress.Text.Replace("\n", ", ")));
            }
            else
            {
                partner.ServerIPList = null;

                sb.Append(FormatAuditModificationChangeItem(chkPerformIPValidate.Text, "none"));
            }

            string auditAuthMethods;
            // The 2FA method codes are stored in RadiusClientIPList. SetControls reads them back
            // from the same field.
            partner.RadiusClientIPList  = Get2FaLoginMethods(out auditAuthMethods);

            sb.Append(auditAuthMethods);

            // Only the first missing required field is reported. Its label turns red, and
            // Page_Load resets the colour on the next postback.
            if (tbxDomain_Name.Text.IsNullOrEmpty())
            {
                DisplayFormErrorMsg(GetSystemMessage("frmTitleClientDetailUpdate_aspxMsgNoDomain"), Color.Red, phErrorMsgBoxLocal);
                lblDomain_Name.ForeColor = Color.Red;
                return false;
            }

            if (tbxPartner_Name.Text.IsNullOrEmpty())
            {
                DisplayFormErrorMsg(GetSystemMessage("frmTitleClientDetailUpdate_aspxMsgNoPartnerName"), Color.Red, phErrorMsgBoxLocal);
                lblPartner_Name.ForeColor = Color.Red;
                return false;
            }

            tbxPartner_Name.Text = tbxPartner_Name.Text.Replace(' ', '_');

            sb.Append(FormatAuditModificationChangeItem(lblPartner_Name.Text, tbxPartner_Name.Text));

            if (tbxPrintedSerialNumberPrefixData.Text.IsNullOrEmpty())
            {
                DisplayFormErrorMsg(GetSystemMessage("frmTitleClientDetailUpdate_aspxMsgNoPrintedSN"), Color.Red, phErrorMsgBoxLocal);
                lblPrintedSerialNumberPrefix.ForeColor = Color.Red;
                return false;
            }

            // Spaces become underscores and the text is lower-cased; for example "My Domain" is
            // saved as "my_domain".
            tbxDomain_Name.Text = tbxDomain_Name.Text.Replace(" ", "_").ToLower();

            sb.Append(FormatAuditModificationChangeItem(lblDomain_Name.Text, tbxDomain_Name.Text));

            partner.DomainName = tbxDomain_Name.Text;
            partner.LastUpdatedByFirstName = m_ospSession.CurrentUser.FirstName;
            partner.LastUpdatedByLastName = m_ospSession.CurrentUser.LastName;

            // These audit lines record the last-update values shown on the form, that is, the
            // values from before this save.
            sb.Append(FormatAuditModificationChangeItem(lblLast_Updated.Text, tbxLast_Updated.Text));
            sb.Append(FormatAuditModificationChangeItem(lblLast_Updated_By.Text, tbxLast_Updated_By.Text));

            // Only super admins set the prefix, and only after IsSerialNumberPrefixGood confirms
            // it is not already in use. For others, partner keeps the prefix it had when loaded.
            if (SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser))
            {
                if (!IsSerialNumberPrefixGood()) { return false; }
                partner.PrintedSerialNumberPrefix = tbxPrintedSerialNumberPrefixData.Text;

                sb.Append(FormatAuditModificationChangeItem(lblPrintedSerialNumberPrefix.Text, tbxPrintedSerialNumberPrefixData.Text));
            }

            // Hosted installs also save the license type chosen in the list.
            if (m_ospSession.HostedInstall)
            {
                partner.LicensedOptions = ddlLicenseType.SelectedValue;

                sb.Append(FormatAuditModificationChangeItem(lblLicenseType.Text, partner.LicensedOptions));
            }

            newSettings = sb.ToString();
            return true;
        }

        /// <summary>
        /// Returns false, with a message on the form, when IsSerialNumberPrefixInUse reports the
        /// prefix for partner _id, when the connection fails, or when the check throws. Returns
        /// true only after a successful check.
        /// </summary>
        private bool IsSerialNumberPrefixGood()
        {
            var conn = new Connection();
            InterfacePartner partnerInterface = new InterfacePartner();

            try
            {
                if (conn.Connect(false))
                {
                    conn.OpenConnection();

                    if (partnerInterface.IsSerialNumberPrefixInUse(conn, _id, tbxPrintedSerialNumberPrefixData.Text))
                    {
                        DisplayFormErrorMsg(GetSystemMessage("frmTitleClientDetailUpdate_aspxMsgDuplicateSNPrefix"), Color.Red, phErrorMsgBoxLocal);

                        lblPrintedSerialNumberPrefix.ForeColor = Color.Red;

                        return false;
                    }
                }
                else
                {
                    DisplayFormErrorMsg(conn.GetLastError(), Color.Red, phErrorMsgBoxLocal);
                    return false;
                }
            }
            catch (Exception ex)
            {
                DisplayFormErrorMsg(ex.Message, Color.Red, phErrorMsgBoxLocal);
                return false;
            }
            finally
            {
                conn.CloseConnection();
            }

            return true;
        }
        /// <summary>
        /// Reverses Get2FaLoginMethods: it splits the comma list and sets each box from whether its
        /// method appears in it. Every box is assigned, so methods missing from the list end up
        /// unchecked.
        /// </summary>
        private void Set2FaLoginMethods(string loginMethods)
        {
            var chosenMethods = loginMethods.Split(',');

            chkboxSendOtpSms.Checked = SendOTPDeliveryMethodsExtensions.IsSendOtpDeliveryMethodAllowed(chosenMethods, SendOtpDeliveryMethod.Sms);
            chkboxSendOtpEmail.Checked = SendOTPDeliveryMethodsExtensions.IsSendOtpDeliveryMethodAllowed(chosenMethods, SendOtpDeliveryMethod.Email);
            chkboxSendOtpVoice.Checked = SendOTPDeliveryMethodsExtensions.IsSendOtpDeliveryMethodAllowed(chosenMethods, SendOtpDeliveryMethod.Voice);
            chkboxPushAppQuestion.Checked = SendOTPDeliveryMethodsExtensions.IsPushDeliveryMethodAllowed(chosenMethods, SendPushMessageDeliveryMethod.PushApp);
            chkboxPushSmsQuestion.Checked = SendOTPDeliveryMethodsExtensions.IsPushDeliveryMethodAllowed(chosenMethods, SendPushMessageDeliveryMethod.PushSms);
            chkboxPushVoice.Checked = SendOTPDeliveryMethodsExtensions.IsPushDeliveryMethodAllowed(chosenMethods, SendPushMessageDeliveryMethod.PushVoice);
        }

        /// <summary>
        /// SetControls calls this first so that stored or default methods are applied to a cleared
        /// set of boxes.
        /// </summary>
        private void SetAll2FaLoginMethods(bool isChecked)
        {
            chkboxSendOtpSms.Checked = isChecked;
            chkboxSendOtpEmail.Checked = isChecked;
            chkboxSendOtpVoice.Checked = isChecked;
            chkboxPushSmsQuestion.Checked = isChecked;
            chkboxPushAppQuestion.Checked = isChecked;
            chkboxPushVoice.Checked = isChecked;
        }
        /// <summary>
        /// Fills the form. In add mode partner and partnerSettings are not read, and SetDataFields
        /// passes null for both. It proposes a prefix, fills the license and encryption lists, and
        /// applies the configured default 2FA methods. In update mode it shows the stored values.
        /// </summary>
        private void SetControls(TablePartner partner, TablePartnerSettings partnerSettings)
        {
            bool isKmsEncryptionAllowed = WebUtil.IsKmsEncryptionAllowed();

            SetAll2FaLoginMethods(false);

            if (!IsUpdate)
            {
                // The proposed prefix is the first four characters of the domain in upper case
                // plus a dash, so "example" gives "EXAM-". A domain shorter than four characters
                // gives "PRXF-".
                tbxPrintedSerialNumberPrefixData.Text = tbxDomain_Name.Text.Length < 4
                    ? "PRXF" + '-'
                    : tbxDomain_Name.Text.Substring(0, 4).ToUpper() + '-';

                ddlLicenseType.PopulateLicenseType();

                // Enabled only here. The encryption value is read only by the insert path of
                // btnAction_Click.
                ddlEncryptionType.Enabled = true;

                // KMS-backed AES-GCM is the default when KMS is allowed, and AES-GCM otherwise.
                // ToString("D") gives the enum's numeric value as the list value.
                string defaultEncryption = isKmsEncryptionAllowed
                                                ? KeyManagementProviderEnum.KmsAesGcm256.ToString("D")
                                                : KeyManagementProviderEnum.AesGcm256.ToString("D");

                ddlEncryptionType.PopulateEncryptionType(defaultEncryption, false, isKmsEncryptionAllowed);

                var defaultLoginMethods = SyleLioConfiguration.Login2FAMethods;

                if (!defaultLoginMethods.IsNullOrEmpty())
                {
                    Set2FaLoginMethods(defaultLoginMethods);
                }

            }
            else
            {
                // Stored methods are used first. NONE leaves every box clear, and an empty stored
                // value falls back to the configured default list.
                if (!partner.RadiusClientIPList.IsNullOrEmpty())
                {
                    if (!partner.RadiusClientIPList.Equals(NO2FAMETHODS))
                    {
                        Set2FaLoginMethods(partner.RadiusClientIPList);
                    }
                }
                else if (!SyleLioConfiguration.Login2FAMethods.IsNullOrEmpty())
                {
                    Set2FaLoginMethods(SyleLioConfiguration.Login2FAMethods);
                }

                var isMsSqlKms = false;
                var currentCnryption = KeyManagementProviderEnum.AesGcm256.ToString("D");

                if (partnerSettings != null)
                {
                    // An encryption type of 0 is passed to the list as a separate flag, together
                    // with its numeric value. Without settings, the list shows AES-GCM.
                    if (partnerSettings.EncyptionType == 0)
                    {
                        isMsSqlKms = true;
                    }
                    currentCnryption = partnerSettings.EncyptionType.ToString();
                }

                ddlEncryptionType.PopulateEncryptionType(currentCnryption, isMsSqlKms, isKmsEncryptionAllowed);

                tbxDomain_Name.Text = partner.DomainName;

                //Partner name

                tbxPartner_Name.Text = partner.PartnerName;

                // Last updated

                tbxLast_Updated.Text = partner.LastUpdated.ConvertServerTimeToLocalTime(m_ospSession.TimeZone).ToString(CultureInfo.CurrentCulture);

                // Last updated by

                tbxLast_Updated_By.Text = Util.CreateFullUserName(partner.LastUpdatedByFirstName, partner.LastUpdatedByLastName);

                tbxPrintedSerialNumberPrefixData.Text = partner.PrintedSerialNumberPrefix;


                // An empty stored list means validation is off. The box is then disabled and its
                // text is left as it is.
                if (partner.ServerIPList.IsNullOrEmpty())
                {
                    chkPerformIPValidate.Checked = false;

                    tbxServerIPAddress.Enabled = false;
                }
                else
                {
                    chkPerformIPValidate.Checked = true;

                    tbxServerIPAddress.Enabled = true;

                    tbxServerIPAddress.Text = partner.ServerIPList;
                }

                if (!m_ospSession.HostedInstall)
                {
                    var displayLicenseFile = string.Empty;

                    var license = WebUtil.GetLicenseFile();

                    // Shows the raw license file text, or the reader's error when the file cannot
                    // be read.
                    tbxLicenseKey.Text = !license.ReadLicenseFileRaw(ref displayLicenseFile) ? license.LastError : displayLicenseFile;
                }
                else
                {
                    // A missing stored license type falls back to the yearly subscription, and the
                    // ?. below does the same when Find returns null. Only super admins may change
                    // the value.
                    var licenseType = partner.LicensedOptions.IsNullOrEmpty() ? LicenseType.SubscriptionYearly : LicenseType.Find(partner.LicensedOptions.ToInt32());

                    var licenseTypeId = licenseType?.Id ?? LicenseType.SubscriptionYearly.Id;

                    ddlLicenseType.PopulateLicenseType(licenseTypeId);
                    ddlLicenseType.Enabled = SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser);
                }
            }
        }

        /// <summary>
        /// Loads the partner and its settings over its own connection and passes them to
        /// SetControls. If the partner is not found it drops to add mode by setting _id to -1.
        /// Errors are shown on the form, not thrown.
        /// </summary>
        private void SetDataFields(int partnerId)
        {
            var conn = new Connection();
            InterfacePartner interfacePartner = new InterfacePartner();

            try
            {
                if (conn.Connect(false))
                {
                    // An admin who is not a super admin and has no valid id is given their own
                    // partner before the IsUpdate check below.
                    if (!IsUpdate && !SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser))
                    {
                        _id = m_ospSession.PartnerId;
                    }

                    conn.OpenConnection();

                    if (IsUpdate)
                    {
                        var partner = interfacePartner.GetPartner(conn, partnerId);

                        if (partner != null)
                        {
                            // Super admins see the partner name in the header. Other admins get
                            // the header with the name left blank.
                            lblPageHeader.Text = !SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser)
                                ? GetSystemMessage("frmTitleClientDetailUpdate_aspxLabelUpdateClient").Replace("%1", "")
                                : GetSystemMessage("frmTitleClientDetailUpdate_aspxLabelUpdateClient").Replace("%1", partner.PartnerName);

                            InterfacePartnerSettings interfacePartnerSettings = new InterfacePartnerSettings();
                            // Looked up by _id, which every caller passes as partnerId.
                            TablePartnerSettings partnerSettings = interfacePartnerSettings.FindPartnerSettingsByPartnerId(conn, _id);
                            SetControls(partner, partnerSettings);
                        }
                        else
                        {
                            _id = -1;
                            SetControls(null, null);
                        }
                    }
                    else
                    {
                        SetControls(null, null);
                    }
                }
                else
                {
                    DisplayFormErrorMsg(conn.GetLastError(), Color.Red, phErrorMsgBoxLocal);
                }
            }
            catch (Exception ex)
            {
                DisplayFormErrorMsg(ex.Message, Color.Red, phErrorMsgBoxLocal);
            }
            finally
            {
                conn.CloseConnection();
            }
        }

        /// <summary>
        /// Highlights the client tab for super admins and the home tab for others, and sets the
        /// title and both save buttons to Add or Update according to IsUpdate. In update mode the
        /// header is left to the code that loaded or saved the partner.
        /// </summary>
        private void SetPageTitle()
        {
            SetCurrentTab(SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser)
                ? NavigationTabs.m_ClientTab
                : NavigationTabs.m_HomeTab, NavigationTabs.m_ClientTabUpdate);

            if (IsUpdate)
            {
                btnAction.Text = GetSystemMessage("GEN_ButtonUpdate");
                Title = GetSystemMessage("frmTitlePrefix") + " :: " + GetSystemMessage("frmTitleClientDetailUpdate_aspx").Replace("%1", String.Empty);
                btlSave.Text = GetSystemMessage("GEN_ButtonUpdate");
            }
            else
            {
                lblPageHeader.Text = GetSystemMessage("frmTitleClientDetailAdd_aspx");
                btnAction.Text = GetSystemMessage("GEN_ButtonAdd");
                Title = GetSystemMessage("frmTitlePrefix") + " :: " + GetSystemMessage("frmTitleClientDetailAdd_aspx");
                btlSave.Text = GetSystemMessage("GEN_ButtonAdd");
            }
        }
    }
}

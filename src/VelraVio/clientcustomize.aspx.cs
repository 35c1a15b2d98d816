/*
 * Serves an admin page for one partner's email settings: an optional custom SMTP server (host,
 * port, username, password) and a grid of email notification templates. Page_Load resolves the
 * partner id on the first request, keeps it in ViewState for later postbacks, and fills the SMTP
 * fields and the template grid; the save handler copies the fields back into the partner record
 * and encrypts the password through the partner's key provider. Template edits and deletes first
 * pass ownership checks that reload the template from the database. Deletion takes two steps:
 * DeleteItems builds a confirmation dialog and leaves the chosen ids and display names in Session,
 * and btnConfirm_Click consumes them. Every method here that opens a Connection closes it in a
 * finally block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using VelraVio.utilities.eo;
using SyleLioClassLib;
using SyleLioClassLib.Constants;
using KeyManagement = SyleLioClassLib.Database.KeyProviderInfo;
using SyleLioClassLib.Database;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Services.Notification;
using SyleLioClassLib.Services.Notification.Models;
using SyleLioClassLib.Utility;

namespace VelraVio
{
    public partial class ClientCustomize : spCommonPage
    {
        /// <summary>
        /// Partner whose settings and templates are shown; -1 until Page_Load sets it from the
        /// session on the first request or from ViewState on postbacks, so handlers that run after
        /// Page_Load see the resolved value.
        /// </summary>
        private int _partnerId = -1;
        /// <summary>
        /// Created in every Page_Load, so postback event handlers, which run after Page_Load, can
        /// rely on it being set.
        /// </summary>
        private NotificationTemplateService _templateService;
        /// <summary>
        /// Template codes the grid always lists: any code the partner has no own template for still
        /// gets a row, filled from the effective template or from a placeholder.
        /// </summary>
        private static readonly NotificationTemplateEnum[] EmailTemplateCodes =
        {
            NotificationTemplateEnum.SEND_OTP_EMAIL,
            NotificationTemplateEnum.USER_ENROLLMENT,
            NotificationTemplateEnum.PASSWORD_RESET,
            NotificationTemplateEnum.DEVICE_ACTIVATION,
            NotificationTemplateEnum.ACCOUNT_PASSWORD_CHANGED,
            NotificationTemplateEnum.ACCOUNT_LOCKED,
            NotificationTemplateEnum.ACCOUNT_UNLOCKED,
            NotificationTemplateEnum.LOGIN_INFORMATION
        };

        /// <summary>
        /// Runs the session and role check before anything else, so the rest of the page only runs
        /// for users holding an admin role from GetAdminRoleList.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            //check session state prior to going any further
            this.CheckSession(GetType().Name, SyleLioUserRoleUtility.GetAdminRoleList());
            // Must be set on every request, postback included, because the grid loader, the delete
            // confirmation and the permission checks all use it.
            _templateService = new NotificationTemplateService();

            //set this page as active tab
            var tab = !SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser) ? NavigationTabs.m_HomeTab : NavigationTabs.m_ClientTab;
            // Super admins see the page under the client tab; other admins see it under the home
            // tab.
            this.SetCurrentTab(tab, NavigationTabs.m_ClientTabUpdateSettingsEmail, null);
            // Labels, grid setup and data loading happen only on the first request; on postbacks
            // the controls and ViewState carry those values.
            if (!IsPostBack)
            {
                lblpdivSMTPSettings.Text = GetSystemMessage("frmTitleClientSettingsCustomize_aspxLabelDivSMTPSettings");
                lblpdivEmailSettings.Text = GetSystemMessage("frmTitleClientSettingsCustomize_aspxLabelDivEmailSettings");
                // Falls back to a fixed caption when the message lookup returns nothing or returns
                // text containing "Internal Error".
                if (lblpdivEmailSettings.Text.IsNullOrEmpty() || lblpdivEmailSettings.Text.Contains("Internal Error"))
                {
                    lblpdivEmailSettings.Text = "Email Notification Templates";
                }
                lblSMTPPassword.Text = GetSystemMessage("frmTitleClientSettingsCustomize_aspxLabelSMTPPassword");
                lblSMTPUsername.Text = GetSystemMessage("frmTitleClientSettingsCustomize_aspxLabelSMTPUsername");
                lblSMTPHost.Text = GetSystemMessage("frmTitleClientSettingsCustomize_aspxLabelSMTPHost");
                lblSMTPPort.Text = GetSystemMessage("frmTitleClientSettingsCustomize_aspxLabelSMTPPort");
                chkSetCustomSMTP.Text = GetSystemMessage("frmTitleClientSettingsCustomize_aspxLabelUseCustomSMTP");
                hplNewEmailTemplate.Text = GetSystemMessage("GEN_LabelNew") ?? "New";
                hplDeleteSelected.Text = GetSystemMessage("GEN_DeleteSelected") ?? "Delete Selected";
                // The header cell of the first column is a raw HTML checkbox whose click calls the
                // client-side check_all function; the "{0}" formats below let the HTML in the data
                // cells pass through as markup.
                GridEmailTemplates.Columns[0].HeaderText = "<input type=\"checkbox\" onclick=\"check_all();\" />";
                GridEmailTemplates.Columns[0].DataFormat = "{0}";
                GridEmailTemplates.Columns[1].DataField = "ActionHtml";
                GridEmailTemplates.Columns[1].DataFormat = "{0}";
                GridEmailTemplates.Columns[1].HeaderText = GetSystemMessage("GEN_LabelGridAction") ?? "Action";
                GridEmailTemplates.Columns[2].HeaderText = GetSystemMessage("GEN_LabelGridNotificationType");
                GridEmailTemplates.Columns[3].HeaderText = GetSystemMessage("GEN_LabelGridNotificationName");
                GridEmailTemplates.Columns[4].HeaderText = GetSystemMessage("GEN_LabelGridNotificationActiveStatus");
                GridEmailTemplates.Columns[5].HeaderText = GetSystemMessage("GEN_LabelGridNotificationDefaultTemplate");

                // Partner id resolution: ordinary admins are fixed to their own session partner,
                // super admins use the partner picked into Session["FilterPartnerId"], and a super
                // admin with no picked partner is audited and sent home.
                if (!SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser))
                {
                    _partnerId = m_ospSession.PartnerId;
                }
                else if (Session["FilterPartnerId"] != null)
                {
                    _partnerId = (int)(Session["FilterPartnerId"]);
                }
                else
                {
                    WriteRoleViolationAudit(GetType().Name, "invalid request");
                    // Redirect with endResponse true ends the request here; the return only makes
                    // that explicit.
                    Response.Redirect("home.aspx", true);
                    return;
                }
                // Stored so postbacks, which skip this branch, can restore the same partner id.
                ViewState["PartnerId"] = _partnerId;
                LoadSmtpSettings();
                LoadEmailTemplatesGrid();
            }
            else
            {
                // The cast assumes the first request reached the ViewState assignment; the
                // redirect branch above never renders this page, so a normal postback always finds
                // a value.
                _partnerId = (int)ViewState["PartnerId"];
                // Resets the host and port labels, which GetSmtpControls turns red on a validation
                // failure, so a previous error highlight does not stay on the next postback.
                lblSMTPPort.ForeColor = Color.Black;
                lblSMTPHost.ForeColor = Color.Black;
            }
            // Runs on every request, so the header and button captions are always set.
            SetPageTitle();
        }

        /// <summary>
        /// Reads the partner record and its key provider info and hands both to SetSmtpControls; if
        /// Connect returns false or the partner is not found, the SMTP controls keep their markup
        /// defaults.
        /// </summary>
        private void LoadSmtpSettings()
        {
            Connection connection = new Connection();
            InterfacePartner interfacePartner = new InterfacePartner();
            InterfacePartnerSettings interfacePartnerSettings = new InterfacePartnerSettings();
            try
            {
                if (connection.Connect())
                {
                    connection.OpenConnection();
                    var partner = interfacePartner.GetPartner(connection, _partnerId);
                    if (partner != null)
                    {
                        // The key provider info is needed to decrypt the stored SMTP password
                        // before it is placed in ViewState.
                        var keyManager = interfacePartnerSettings.GetKeyProviderInfo(connection, _partnerId);
                        SetSmtpControls(partner,keyManager);
                    }
                }
            }
            catch (Exception)
            {
                // Any failure, including a failed decryption setup, is reported as a toast rather
                // than breaking the page.
                AddToastErrorMessage(Page, GetType(), GetSystemMessage("GetClientCustomizeEmailFailed"));
            }
            finally
            {
                connection.CloseConnection();
            }
        }

        /// <summary>
        /// Builds the template grid from two sources: first the partner's own email templates, then
        /// one row for each code in EmailTemplateCodes the partner has not overridden.
        /// </summary>
        private void LoadEmailTemplatesGrid()
        {
            Connection connection = new Connection();
            try
            {
                if (connection.Connect())
                {
                    connection.OpenConnection();
                    DataTable data = new DataTable();
                    // The column names must match the grid's DataField settings; ActionHtml is
                    // bound to column 1 in Page_Load.
                    data.Columns.Add("TemplateId", typeof(int));
                    data.Columns.Add("CheckboxHtml", typeof(string));
                    data.Columns.Add("ActionHtml", typeof(string));
                    data.Columns.Add("TemplateCode", typeof(string));
                    data.Columns.Add("TemplateName", typeof(string));
                    data.Columns.Add("NotificationTypeValue", typeof(int));
                    data.Columns.Add("ActiveDisplay", typeof(string));
                    data.Columns.Add("DefaultDisplay", typeof(string));
                    data.Columns.Add("IsActive", typeof(bool));
                    data.Columns.Add("IsDefault", typeof(bool));

                    // Holds the codes of the partner's own templates so the second loop can skip
                    // codes that already have a row.
                    var templatesByCode = new HashSet<string>();
                    // System defaults are excluded here because the second loop adds them per
                    // code, and only for codes the partner lacks.
                    var templates = _templateService.QueryTemplates(connection, new TemplateQueryFilter
                    {
                        PartnerId = _partnerId,
                        NotificationType = NotificationTransportEnum.Email,
                        IncludeSystemDefaults = false
                    });

                    foreach (var template in templates)
                    {
                        templatesByCode.Add(template.TemplateCode);
                        var row = data.NewRow();
                        row["TemplateId"] = template.Id;
                        // Each owned row gets a checkbox carrying its id in data-id; client script
                        // presumably collects these into hdnCheckedEmailIds, which DeleteItems
                        // splits on commas.
                        row["CheckboxHtml"] = string.Format("<input type='checkbox' class='template-check' data-id='{0}' />", template.Id);
                        // The edit and delete icons carry the template id as their argument;
                        // scriptEvent_Command receives it as CommandArgument.
                        row["ActionHtml"] = GridActionUtil.BuildGridIconAction(GridActionUtil.EDIT_DELETE_GRID_ACTIONS, template.Id.ToString());
                        row["TemplateCode"] = template.TemplateCode;
                        row["TemplateName"] = template.TemplateName;
                        row["NotificationTypeValue"] = (int)template.NotificationType;
                        row["ActiveDisplay"] = template.IsActive ? "Yes" : "No";
                        row["DefaultDisplay"] = template.IsDefault ? "Yes" : "No";
                        row["IsActive"] = template.IsActive;
                        row["IsDefault"] = template.IsDefault;
                        data.Rows.Add(row);
                    }

                    // Matching compares the enum name with the stored TemplateCode text. For
                    // example, if the partner owns a PASSWORD_RESET template, that code is skipped
                    // here and the other seven codes each add one fallback row.
                    foreach (var templateCode in EmailTemplateCodes)
                    {
                        if (templatesByCode.Contains(templateCode.ToString()))
                        {
                            continue;
                        }

                        // Asks the service which template would actually be used for this partner
                        // and code, which can be a system default.
                        var effectiveTemplate = _templateService.GetEffectiveTemplate(connection, _partnerId, templateCode, NotificationTransportEnum.Email);
                        var row = data.NewRow();
                        if (effectiveTemplate != null)
                        {
                            row["TemplateId"] = effectiveTemplate.Id;
                            // Fallback rows get no checkbox and no action icons, so system
                            // templates cannot be selected for delete or edited from this grid.
                            row["CheckboxHtml"] = string.Empty;
                            row["ActionHtml"] = string.Empty;
                            row["TemplateCode"] = effectiveTemplate.TemplateCode;
                            row["TemplateName"] = effectiveTemplate.TemplateName;
                            row["NotificationTypeValue"] = (int)effectiveTemplate.NotificationType;
                            // Shown as active and marked "System" in the default column no matter
                            // what the template record says, because it is the template that will
                            // be used.
                            row["ActiveDisplay"] = "Yes";
                            row["DefaultDisplay"] = "System";
                            row["IsActive"] = true;
                            row["IsDefault"] = effectiveTemplate.IsDefault;
                        }
                        else
                        {
                            // -2 marks a code with no template at all; it cannot match a positive
                            // id, so the edit and delete paths, which require ids above zero,
                            // ignore it.
                            row["TemplateId"] = -2;
                            row["CheckboxHtml"] = string.Empty;
                            row["ActionHtml"] = string.Empty;
                            row["TemplateCode"] = templateCode.ToString();
                            row["TemplateName"] = GetTemplateDisplayName(templateCode);
                            // Hard-coded notification type value for these placeholder rows, since
                            // no template record exists to read it from.
                            row["NotificationTypeValue"] = 1;
                            row["ActiveDisplay"] = "N/A";
                            row["DefaultDisplay"] = "N/A";
                            row["IsActive"] = false;
                            row["IsDefault"] = false;
                        }
                        data.Rows.Add(row);
                    }

                    // The grid is rebound with the whole table each time, so the rows after a
                    // delete reflect the database.
                    GridEmailTemplates.DataSource = data;
                    GridEmailTemplates.DataBind();
                }
            }
            catch (Exception)
            {
                // Reports the failure with the same message key LoadSmtpSettings uses; the grid
                // keeps whatever it was last bound to.
                AddToastErrorMessage(Page, GetType(), GetSystemMessage("GetClientCustomizeEmailFailed"));
            }
            finally
            {
                connection.CloseConnection();
            }
        }

        /// <summary>
        /// Gives the fixed caption shown in placeholder rows; a code without a case shows its enum
        /// name instead.
        /// </summary>
        private string GetTemplateDisplayName(NotificationTemplateEnum templateCode)
        {
            switch (templateCode)
            {
                case NotificationTemplateEnum.SEND_OTP_EMAIL:
                    return "Send OTP Email";
                case NotificationTemplateEnum.USER_ENROLLMENT:
                    return "User Enrollment Email";
                case NotificationTemplateEnum.PASSWORD_RESET:
                    return "Password Reset Email";
                case NotificationTemplateEnum.DEVICE_ACTIVATION:
                    return "Device Activation Email";
                case NotificationTemplateEnum.ACCOUNT_PASSWORD_CHANGED:
                    return "Password Changed Email";
                case NotificationTemplateEnum.ACCOUNT_LOCKED:
                    return "Account Locked Email";
                case NotificationTemplateEnum.ACCOUNT_UNLOCKED:
                    return "Account Unlocked Email";
                case NotificationTemplateEnum.LOGIN_INFORMATION:
                    return "Login Information Email";
                default:
                    return templateCode.ToString();
            }
        }

        /// <summary>
        /// Handles the grid's icon commands; the partner id is read again from ViewState so the
        /// ownership checks compare against the same partner Page_Load resolved.
        /// </summary>
        protected void scriptEvent_Command(object sender, CommandEventArgs e)
        {
            if (ViewState["PartnerId"] != null)
            {
                _partnerId = (int)ViewState["PartnerId"];
            }
            var templateId = e.CommandArgument.ToString();

            // Edit accepts only positive ids that pass CanEditTemplate. Any other id, such as the
            // -2 placeholder, falls through and nothing happens.
            if (e.CommandName.Equals("Edit", StringComparison.OrdinalIgnoreCase))
            {
                string returnUrl = Server.UrlEncode(Request.Url.PathAndQuery);
                int parsedId;
                if (int.TryParse(templateId, out parsedId) && parsedId > 0)
                {
                    if (!CanEditTemplate(parsedId))
                    {
                        AddToastErrorMessage(Page, GetType(), GetSystemMessage("frmTitleClientSettingsCustomize_aspxMsgTemplateEditDenied"));
                        return;
                    }
                    // The editor page reads the template id and return URL from Session rather
                    // than from the query string.
                    Session["NotificationTemplateId"] = parsedId;
                    Session["NotificationReturnUrl"] = returnUrl;
                    // endResponse true stops processing here; the return after it is never reached
                    // in practice.
                    Response.Redirect("clienteditnotificationtemplate.aspx", true);
                    return;
                }
            }
            else if (e.CommandName.Equals("Delete", StringComparison.OrdinalIgnoreCase))
            {
                int parsedId;
                // Only a parsable positive id that fails CanDeleteTemplate is rejected here; every
                // other argument goes on to DeleteItems, which filters ids again.
                if (int.TryParse(templateId, out parsedId) && parsedId > 0
                    && !CanDeleteTemplate(parsedId))
                {
                    AddToastErrorMessage(Page, GetType(), GetSystemMessage("frmTitleClientSettingsCustomize_aspxMsgTemplateDeleteDenied"));
                    return;
                }
                DeleteItems(templateId);
            }
        }

        /// <summary>
        /// Starts a new template: clears any template id left in Session and passes id=-1 and the
        /// email transport type to the editor in the query string.
        /// </summary>
        protected void hplNewEmailTemplate_Click(object sender, EventArgs e)
        {
            Session["NotificationTemplateId"] = null;
            Session["NotificationReturnUrl"] = Server.UrlEncode(Request.Url.PathAndQuery);
            Response.Redirect(string.Format("clienteditnotificationtemplate.aspx?id=-1&type={0}", (int)NotificationTransportEnum.Email), true);
        }

        /// <summary>
        /// Bulk delete: no single id is passed, so only the checkboxes recorded in
        /// hdnCheckedEmailIds count.
        /// </summary>
        protected void hplDeleteSelected_Click(object sender, EventArgs e)
        {
            DeleteItems();
        }

        /// <summary>
        /// Second step of deletion, run from the dialog's confirm button; it deletes only the ids
        /// DeleteItems stored in Session, not anything the client posts now.
        /// </summary>
        protected void btnConfirm_Click(object sender, EventArgs e)
        {
            var itemsForDelete = (ArrayList)Session["DeletedTemplateIds"];
            var auditNames = (ArrayList)Session["DeleteTemplateAudit"];
            // The Session entries are removed before use, so a repeated confirm postback finds
            // nothing and only reloads the grid.
            Session.Remove("DeletedTemplateIds");
            Session.Remove("DeleteTemplateAudit");
            hdnCheckedEmailIds.Value = string.Empty;

            if (itemsForDelete == null || itemsForDelete.Count == 0)
            {
                LoadEmailTemplatesGrid();
                return;
            }

            Connection connection = new Connection();
            try
            {
                if (connection.Connect())
                {
                    connection.OpenConnection();
                    var allSucceeded = true;
                    // Kept in step with itemsForDelete, including for skipped entries, because
                    // auditNames is matched to the ids by position: auditNames[i] is the display
                    // name DeleteItems added for the i-th id.
                    int auditIndex = 0;
                    foreach (var item in itemsForDelete)
                    {
                        int templateId;
                        if (!int.TryParse(item.ToString(), out templateId) || templateId <= 0)
                        {
                            auditIndex++;
                            continue;
                        }

                        // The audit object name is the template code read from the database, or
                        // the id if the template can no longer be found.
                        var auditName = _templateService.GetTemplate(connection, templateId)?.TemplateCode ?? templateId.ToString();
                        var templateName = (auditNames != null && auditIndex < auditNames.Count)
                            ? (auditNames[auditIndex]?.ToString() ?? auditName)
                            : auditName;
                        var result = _templateService.DeleteTemplate(connection, templateId);
                        // One audit record per template: Success and Information on success;
                        // DatabaseError and Critical plus the service's last error on failure.
                        WriteModifiedObjectAuditRecord(connection, _partnerId,
                            result ? AuditResultCode.Success : AuditResultCode.DatabaseError,
                            result ? AuditSeverity.Information : AuditSeverity.Critical,
                            AuditObjectType.NotificationTemplate, AuditObjectAction.Delete,
                            auditName,
                            result ? "Template deleted: " + templateName : "Failed to delete template: " + templateName + ". " + _templateService.GetLastError());
                        // A single failure switches the final toast to the partial-failure
                        // message, while the other templates are still deleted.
                        if (!result)
                        {
                            allSucceeded = false;
                        }
                        auditIndex++;
                    }

                    if (allSucceeded)
                    {
                        AddToastSuccessMessage(Page, GetType(), GetSystemMessage("frmTitleClientSettingsCustomize_aspxMsgTemplateDeleteSucceeded"));
                    }
                    else
                    {
                        AddToastErrorMessage(Page, GetType(), GetSystemMessage("frmTitleClientSettingsCustomize_aspxMsgTemplateDeleteSomeFailed"));
                    }
                    // Reloaded in both cases so deleted rows disappear and failed ones stay.
                    LoadEmailTemplatesGrid();
                }
            }
            catch (Exception)
            {
                // An exception stops the loop, so templates after the failing one are left
                // undeleted and not audited.
                AddToastErrorMessage(Page, GetType(), GetSystemMessage("frmTitleClientSettingsCustomize_aspxMsgTemplateDeleteFailed"));
            }
            finally
            {
                connection.CloseConnection();
            }
        }

        /// <summary>
        /// First step of deletion: works out which templates may be deleted, builds the
        /// confirmation text and opens Dialog1, leaving the ids and names in Session for
        /// btnConfirm_Click.
        /// </summary>
        private void DeleteItems(string singleTemplateId = null)
        {
            var checkedIds = new List<string>();
            if (!hdnCheckedEmailIds.Value.IsNullOrEmpty())
            {
                // Example: "12, 15,,18" becomes "12", "15", "18"; blank entries are dropped after
                // trimming.
                foreach (var idText in hdnCheckedEmailIds.Value.Split(','))
                {
                    var trimmedId = idText.Trim();
                    if (trimmedId.Length > 0)
                    {
                        checkedIds.Add(trimmedId);
                    }
                }
            }

            // Nothing checked and no single id means nothing to confirm, so only a toast is shown
            // and no dialog.
            if (checkedIds.Count == 0 && singleTemplateId.IsNullOrEmpty())
            {
                AddToastErrorMessage(Page, GetType(), GetSystemMessage("frmTitleAudit_aspxMsgNoItemsChecked"));
                return;
            }

            var itemsForDelete = new ArrayList();
            var auditNames = new ArrayList();
            var messageBuilder = new StringBuilder(GetSystemMessage("frmTitleClientSettingsCustomize_aspxMsgTemplateDeleteConfirmationMessage"));
            var displayedItems = 0;
            // Counts every checked id, including ones rejected below, and this count is what the
            // overflow line uses.
            var totalRequested = checkedIds.Count;

            foreach (var item in checkedIds)
            {
                int templateId;
                // Non-numeric and non-positive ids are skipped silently, as are templates
                // CanDeleteTemplate rejects, so the dialog lists only deletable templates.
                if (!int.TryParse(item, out templateId) || templateId <= 0)
                {
                    continue;
                }
                if (!CanDeleteTemplate(templateId))
                {
                    continue;
                }
                displayedItems++;
                itemsForDelete.Add(item);

                // Extract name from grid item
                foreach (EO.Web.GridItem gridItem in GridEmailTemplates.Items)
                {
                    // The display name comes from the current grid rows, matched by each row's key
                    // text against the checked id; an id with no matching row is still deleted but
                    // adds no name to auditNames.
                    if (gridItem.Key?.ToString() == item)
                    {
                        var name = gridItem.Cells[3].Value?.ToString() ?? "";
                        var code = gridItem.Cells[2].Value?.ToString() ?? "";
                        var displayName = name + " (" + code + ")";
                        auditNames.Add(displayName);
                        // At most ten names are listed. For example, with 14 checked templates all
                        // deletable, names 1 to 10 are listed, and the 11th adds a single line
                        // with 14 - 10 = 4 in place of %1.
                        if (displayedItems <= 10)
                        {
                            messageBuilder.Append(HttpUtility.HtmlEncode(displayName)).Append("<br/>");
                        }
                        else if (displayedItems == 11)
                        {
                            messageBuilder.Append(GetSystemMessage("ConfirmationOverflowMessage")?.Replace("%1", (totalRequested - 10).ToString()) ?? string.Format("...and {0} more", totalRequested - 10)).Append("<br/>");
                        }
                        break;
                    }
                }
            }

            // If no checked items were collected, fall back to the single template id
            int singleId;
            // The single id from the Delete icon is used only when the checkbox pass collected
            // nothing; this path does not call CanDeleteTemplate again and relies on
            // scriptEvent_Command having checked a positive id.
            if (itemsForDelete.Count == 0 && !singleTemplateId.IsNullOrEmpty() && int.TryParse(singleTemplateId, out singleId) && singleId > 0)
            {
                // Fallback: reconstruct names from the grid keys
                foreach (EO.Web.GridItem gridItem in GridEmailTemplates.Items)
                {
                    if (gridItem.Key?.ToString() == singleTemplateId)
                    {
                        var name = gridItem.Cells[3].Value?.ToString() ?? "";
                        var code = gridItem.Cells[2].Value?.ToString() ?? "";
                        var displayName = name + " (" + code + ")";
                        messageBuilder.Append(HttpUtility.HtmlEncode(displayName)).Append("<br/>");
                        auditNames.Add(displayName);
                        itemsForDelete.Add(singleTemplateId);
                        break;
                    }
                }
            }

            // With nothing to delete, the confirm button is hidden and the message is replaced, so
            // the dialog can only be cancelled.
            if (itemsForDelete.Count == 0)
            {
                btnConfirm.Visible = false;
                messageBuilder = new StringBuilder(GetSystemMessage("DeleteNoItemsSelected")?.Replace("%1", "email templates") ?? "No templates selected. System templates cannot be deleted.");
            }
            else
            {
                btnConfirm.Visible = true;
            }

            // Written even when empty; btnConfirm_Click treats an empty list as nothing to do.
            Session["DeletedTemplateIds"] = itemsForDelete;
            Session["DeleteTemplateAudit"] = auditNames;
            // Cleared so checkbox ids from this request are not reused by a later delete.
            hdnCheckedEmailIds.Value = string.Empty;
            lblMessage.Text = messageBuilder.ToString();
            // Opens the dialog when the page renders; the actual delete waits for
            // btnConfirm_Click.
            Dialog1.InitialState = EO.Web.DialogState.Visible;
        }

        /// <summary>
        /// Saves the SMTP settings: reloads the partner, lets GetSmtpControls validate the fields
        /// and copy them in, then updates the partner and writes an audit record with the outcome.
        /// </summary>
        protected void btnAction_Click(object sender, EventArgs e)
        {
            Connection connection = new Connection();
            InterfacePartner interfacePartner = new InterfacePartner();
            InterfacePartnerSettings interfacePartnerSettings = new InterfacePartnerSettings();
            try
            {
                if (connection.Connect())
                {
                    connection.OpenConnection();
                    var partner = interfacePartner.GetPartner(connection, _partnerId);
                    if (partner == null)
                    {
                        AddToastErrorMessage(Page, GetType(), GetSystemMessage("ClientCustomizeEmailUpdateFailed"));
                        return;
                    }
                    var keyManager = interfacePartnerSettings.GetKeyProviderInfo(connection, _partnerId);
                    // Validation failures have already shown an error and turned a label red;
                    // returning skips the update and the audit record, and the finally block still
                    // closes the connection.
                    if (!GetSmtpControls(partner, keyManager))
                    {
                        return;
                    }

                    var result = interfacePartner.UpdatePartner(connection, partner);
                    if (result)
                    {
                        AddToastSuccessMessage(Page, GetType(), GetSystemMessage("ClientCustomizeEmailUpdateSucceeded"));
                    }
                    else
                    {
                        AddToastErrorMessage(Page, GetType(), GetSystemMessage("ClientCustomizeEmailUpdateFailed"));

                    }
                    // The audit record names the partner plus "SMTP settings" and carries the
                    // partner interface's last error only when the update failed.
                    WriteModifiedObjectAuditRecord(connection, _partnerId, result ? AuditResultCode.Success : AuditResultCode.DatabaseError, result ? AuditSeverity.Information : AuditSeverity.Critical,
                        AuditObjectType.Partner, AuditObjectAction.Update, partner.PartnerName + " SMTP settings", result ? string.Empty : interfacePartner.GetLastError());
                }
                else
                {
                    AddToastErrorMessage(Page, GetType(), GetSystemMessage("ClientCustomizeEmailUpdateFailed"));
                }
            }
            catch (Exception)
            {
                AddToastErrorMessage(Page, GetType(), GetSystemMessage("ClientCustomizeEmailUpdateFailed"));
            }
            finally
            {
                connection.CloseConnection();
            }

            // Not reached on the early returns above; the captions are still set because Page_Load
            // has already called SetPageTitle for this request.
            SetPageTitle();
        }

        /// <summary>
        /// Close page without applying any changes
        /// </summary>
        protected void btnAction_Close(object sender, EventArgs e)
        {
            // endResponse false lets the current request finish normally instead of ending it at
            // once.
            Response.Redirect("clientdetail.aspx", false);
        }

        /// <summary>
        /// Toggles the password box. With text it saves the text in ViewState, clears the box and
        /// disables it; when empty it enables the box and restores the text from ViewState, which
        /// SetSmtpControls fills with the decrypted stored password.
        /// </summary>
        protected void btnShowPassword_Click(object sender, ImageClickEventArgs e)
        {
            if (!tbxSMTPPassword.Text.IsNullOrEmpty())
            {
                tbxSMTPPassword.Enabled = false;
                ViewState["CurrentPassword"] = tbxSMTPPassword.Text;
                tbxSMTPPassword.Text = string.Empty;
            }
            else
            {
                tbxSMTPPassword.Enabled = true;
                tbxSMTPPassword.Text = (string)ViewState["CurrentPassword"];
            }
        }
        
        /// <summary>
        /// Auto-posting checkbox; showing or hiding the fields takes effect right away, but nothing
        /// is saved until btnAction_Click.
        /// </summary>
        protected void chkSetCustomSMTP_CheckedChanged(object sender, EventArgs e)
        {
            SetSmtpFieldsStatus(chkSetCustomSMTP.Checked);
        }

        /// <summary>
        /// Copies the form into the partner record and returns false on invalid input without
        /// changing the host fields. When the custom-SMTP box is unchecked, all three SMTP values
        /// are set to null so the server-wide settings apply.
        /// </summary>
        private bool GetSmtpControls(TablePartner partner, KeyManagement keyManager)
        {
            if (chkSetCustomSMTP.Checked)
            {
                if (tbxSMTPServerHost.Text.IsNullOrEmpty())
                {
                    DisplayFormErrorMsg(GetSystemMessage("frmTitleClientSettingsCustomize_aspxMsgInvalidSMTPServer"),
                        Color.Red, null, false, null);
                    lblSMTPHost.ForeColor = Color.Red;
                    return false;
                }

                if (!tbxSMTPPort.Text.IsStringAnInt())
                {
                    DisplayFormErrorMsg(GetSystemMessage("frmTitleClientSettingsCustomize_aspxMsgInvalidPort"),
                        Color.Red, null, false, null);
                    lblSMTPPort.ForeColor = Color.Red;
                    return false;
                }

                // Host and port are stored as one "host:port" string, for example host "smtp1" and
                // port "587" become "smtp1:587"; SetSmtpControls splits it on ':' again.
                partner.SMTPServer = tbxSMTPServerHost.Text + ":" + tbxSMTPPort.Text;
                partner.SMTPServerUsername = tbxSMTPUsername.Text;
                // An enabled password box means the user may type a new password, so the stored
                // one is cleared first; if the box is left empty the partner ends up with no
                // password. A disabled box leaves the stored value alone unless text is present.
                if (tbxSMTPPassword.Enabled)
                {
                    partner.SMTPServerPassword = null;
                }

                if (!tbxSMTPPassword.Text.IsNullOrEmpty())
                {
                    string encPassword = tbxSMTPPassword.Text;
                    // Local secrets encrypt in process and every listed remote provider goes
                    // through the remote routine, both giving Base64 text; with None the password
                    // is stored as typed.
                    switch (keyManager.KeyProvider)
                    {
                        case KeyManagementProviderEnum.LocalSecrets:
                            encPassword = keyManager.LocalEncVariableStringDataToBase64(tbxSMTPPassword.Text);
                            break;
                        case KeyManagementProviderEnum.AzureAppConfig:
                        case KeyManagementProviderEnum.AzureKeyVault:
                        case KeyManagementProviderEnum.AmazonAppConfig:
                        case KeyManagementProviderEnum.AmazonSecretsManager:
                        case KeyManagementProviderEnum.HashicorpKeyVault:
                        case KeyManagementProviderEnum.GoogleSecretsManager:
                        case KeyManagementProviderEnum.GoogleCloudKms:
                            encPassword = keyManager.RemoteEncVariableStringDataToBase64(tbxSMTPPassword.Text);
                            break;
                        case KeyManagementProviderEnum.None:
                            break;
                    }
                    partner.SMTPServerPassword = encPassword;
                    // Keeps the plain text so the show-password toggle can bring it back on a
                    // later postback.
                    ViewState["CurrentPassword"] = tbxSMTPPassword.Text;
                }
            }
            else
            {
                partner.SMTPServer = null;
                partner.SMTPServerUsername = null;
                partner.SMTPServerPassword = null;
            }

            return true;
        }

        /// <summary>
        /// Fills the SMTP controls from the partner record; the custom-SMTP box is checked exactly
        /// when a server string is stored.
        /// </summary>
        private void SetSmtpControls(TablePartner partner, KeyManagement keyManager)
        {
            if (partner.SMTPServer.IsNullOrEmpty())
            {
                // The password box is disabled so an empty box is not later read as a request to
                // clear the password.
                chkSetCustomSMTP.Checked = false;
                //smtp fields will be disabled. Let's reset the password data to avoid saving to the DB.
                tbxSMTPPassword.Enabled = false;
            }
            else
            {
                chkSetCustomSMTP.Checked = true;
                // Example: "smtp1:587" gives host "smtp1" and port "587"; a value with no colon
                // fills only the host, and anything after a second colon is dropped.
                string[] data = partner.SMTPServer.Split(':');
                if (data.Length >= 1)
                {
                    tbxSMTPServerHost.Text = data[0];
                }
                if (data.Length >= 2)
                {
                    tbxSMTPPort.Text = data[1];
                }
                tbxSMTPUsername.Text = partner.SMTPServerUsername;

                var currentPwd = string.Empty;
                if (!partner.SMTPServerPassword.IsNullOrEmpty())
                {
                    // A stored password is never shown directly: the box is emptied and disabled,
                    // and the value goes to ViewState for the show-password toggle.
                    tbxSMTPPassword.Text = string.Empty;
                    //disable the password field to avoid overwriting the current password
                    tbxSMTPPassword.Enabled = false;

                    //passwords are displayed as plain text
                    currentPwd = partner.SMTPServerPassword;
                    // Decrypts according to the key provider; a failed decryption is swallowed and
                    // the stored Base64 text is kept as currentPwd.
                    if (keyManager.KeyProvider == KeyManagementProviderEnum.LocalSecrets)
                    {
                        try
                        {
                            currentPwd =
                                keyManager.LocalDecVariableStringFromBase64(partner.SMTPServerPassword);
                        }
                        catch
                        {
                        }
                    }
                    else if (keyManager.KeyProvider != KeyManagementProviderEnum.None)
                    {
                        try
                        {
                            currentPwd =
                                keyManager.RemoteDecVariableStringFromBase64(partner.SMTPServerPassword);
                        }
                        catch
                        {
                        }
                    }
                }

                // Set to an empty string when no password is stored, so the toggle then restores
                // an empty box.
                ViewState["CurrentPassword"] = currentPwd;
            }
            // Called after the checkbox is set so the field visibility and enabled states match
            // the loaded data.
            SetSmtpFieldsStatus(chkSetCustomSMTP.Checked);
        }

        /// <summary>
        /// Sets the header, browser title and button captions. Only the header needs the database,
        /// since a super admin's header names the selected partner in place of %1; for other admins
        /// %1 is removed.
        /// </summary>
        private void SetPageTitle()
        {
            Connection connection = new Connection();
            try
            {
                if (connection.Connect())
                {
                    connection.OpenConnection();
                    // Exceptions are not caught in this method, only the connection is closed; the
                    // captions below are set even when Connect returns false.
                    lblPageHeader.Text = !(SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser))
                        ? GetSystemMessage("frmTitleClientSettingsCustomize_aspx").Replace("%1",string.Empty) : GetSystemMessage("frmTitleClientSettingsCustomize_aspx").Replace("%1", WebUtil.GetPartnerName(connection, _partnerId));
                }
            }
            finally
            {
                connection.CloseConnection();
            }
            Title = GetSystemMessage("frmTitlePrefix") + " :: " + GetSystemMessage("frmTitleClientSettingsCustomize_aspx").Replace("%1", string.Empty);
            btnClose.Text = GetSystemMessage("GEN_ButtonClose");
            btnAction.Text = GetSystemMessage("GEN_ButtonUpdate");
            btlSave.Text = GetSystemMessage("GEN_ButtonUpdate");
            btlClose.Text = GetSystemMessage("GEN_ButtonClose");
        }

        /// <summary>
        /// Switches between the custom SMTP fields and the note saying web.config settings are
        /// used; the password box's Enabled state is left to SetSmtpControls and the show-password
        /// toggle.
        /// </summary>
        private void SetSmtpFieldsStatus(bool status)
        {
            phCustomSmtpFields.Visible = status;
            lblSmtpWebConfigNote.Visible = !status;
            if (!status)
            {
                lblSmtpWebConfigNote.Text = GetSystemMessage("frmTitleClientSettingsCustomize_aspxMsgSMTPFromWebConfig");
                // Same fallback rule as the email caption in Page_Load: a missing message or one
                // containing "Internal Error" is replaced by fixed text.
                if (lblSmtpWebConfigNote.Text.IsNullOrEmpty() || lblSmtpWebConfigNote.Text.Contains("Internal Error"))
                {
                    lblSmtpWebConfigNote.Text = "Email is sent using the SMTP settings defined in the web.config file.";
                }
            }
            tbxSMTPPort.Enabled = status;
            tbxSMTPServerHost.Enabled = status;
            tbxSMTPUsername.Enabled = status;
            btnShowPassword.Enabled = status;
            // Clearing the fields when custom SMTP is turned off means they come back empty if it
            // is turned on again, and then the port defaults to 25.
            if (!status)
            {
                //clear control content as they cannot be updated by the form
                tbxSMTPServerHost.Text = string.Empty;
                tbxSMTPPort.Text = string.Empty;
                tbxSMTPUsername.Text = string.Empty;
                tbxSMTPPassword.Text = string.Empty;
            }
            else
            {
                if (tbxSMTPPort.Text.IsNullOrEmpty())
                {
                    tbxSMTPPort.Text = "25";
                }
            }
        }

        /// <summary>
        /// Checks if a template can be edited. Default and system templates can be edited by super admins only.
        /// </summary>
        private bool CanEditTemplate(int templateId)
        {
            // Returns false when the template is missing, Connect returns false, or any exception
            // occurs. Global or system templates are editable only by super admins; any other
            // template only when it belongs to the current partner.
            Connection connection = new Connection();
            try
            {
                if (connection.Connect())
                {
                    connection.OpenConnection();
                    var template = _templateService.GetTemplate(connection, templateId);
                    if (template == null)
                    {
                        return false;
                    }
                    // Default/global template — super admins only
                    if (!template.PartnerId.HasValue || template.IsSystemTemplate)
                    {
                        return SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser);
                    }
                    return template.PartnerId.Value == _partnerId;
                }
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                connection.CloseConnection();
            }
            return false;
        }

        /// <summary>
        /// Checks if a template can be deleted. Default templates (NULL partner or IsSystemTemplate) are never deletable.
        /// </summary>
        private bool CanDeleteTemplate(int templateId)
        {
            // Same lookup as CanEditTemplate but stricter: global or system templates are never
            // deletable, even by super admins, and a partner template only by its own partner.
            // Missing templates, a failed Connect or exceptions give false.
            Connection connection = new Connection();
            try
            {
                if (connection.Connect())
                {
                    connection.OpenConnection();
                    var template = _templateService.GetTemplate(connection, templateId);
                    if (template == null)
                    {
                        return false;
                    }
                    // Default/global templates (NULL partner_id) must never be deletable
                    if (!template.PartnerId.HasValue || template.IsSystemTemplate)
                    {
                        return false;
                    }
                    // Templates of the current partner are deletable
                    return template.PartnerId.Value == _partnerId;
                }
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                connection.CloseConnection();
            }
            return false;
        }

    }
}

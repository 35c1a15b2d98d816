/*
 * Runs a web form for adding or editing one notification template (email, SMS or IVR) for a
 * tenant, or a global template with no tenant. On first load, InitializePage resolves the template
 * id, tenant and transport from session and query string. It then checks access, builds the
 * dropdowns, fills the form from the stored row or from system defaults, and saves the key values
 * to ViewState. On each postback, Page_Load restores those values from ViewState and checks access
 * again before the save, reset or send-test handlers run. The handlers then build a
 * NotificationTemplate from the form and either save it through NotificationTemplateService or
 * render it with sample placeholder values and send it to the current user.
 */
using SyleLioClassLib;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Services.Notification;
using SyleLioClassLib.Services.Notification.Models;
using SyleLioClassLib.Utility;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using SyleLioClassLib.Configuration;
using SyleLioClassLib.Extensions;

namespace VelraVio
{
    public partial class ClientEditNotificationTemplate : spCommonPage
    {

        #region Private Fields

        /// <summary>
        /// Created again on every request in Page_Load, before any handler uses it, because the
        /// page instance does not survive between requests.
        /// </summary>
        private NotificationTemplateService _templateService;
        /// <summary>
        /// Template id, where -1 means a new template that has not been saved. It comes from
        /// session on first load and from ViewState on postbacks.
        /// </summary>
        private int _id = -1;
        /// <summary>
        /// Tenant that owns the template, where -1 stands for a global template (a null PartnerId
        /// in the stored row). The access checks and the save compare or convert against this
        /// value.
        /// </summary>
        private int _partnerId;
        /// <summary>
        /// Set only when the postback access check fails. The save and reset handlers check it and
        /// return without touching the database.
        /// </summary>
        private bool _accessDenied;
        private string _templateCode;
        private NotificationTransportEnum _notificationType;
        /// <summary>
        /// Redirect target for Close when neither session nor ViewState supplies one.
        /// </summary>
        private string _returnUrl = "clientcustomize.aspx";
        /// <summary>
        /// Display name of the tenant, which SetTenantInfo resolves. It is kept in ViewState
        /// because the read-only tenant text box is refilled from it on each postback.
        /// </summary>
        private string _tenantName;
        /// <summary>
        /// True when the loaded row is flagged as a system template. It decides whether
        /// LoadTemplate locks the form, and it is sent back unchanged as IsSystemTemplate when
        /// saving.
        /// </summary>
        public bool _isSystemTemplate=false;
        /// <summary>
        /// Derived from _id alone, so restoring _id from ViewState also restores whether the page
        /// treats the template as new.
        /// </summary>
        public bool _isNewTemplate
        {
            get
            {
                return _id == -1;
            }
        }
        /// <summary>
        /// Body length limit for the current transport. ConfigureUiForNotificationType uses the
        /// same service call to decide whether to show the character counter.
        /// </summary>
        protected int MaxBodyLength
        {
            get { return NotificationTemplateService.GetMaxBodyLength(_notificationType); }
        }
        #endregion

        #region Page Lifecycle

        /// <summary>
        /// Postback events such as the button clicks run after this method, so the state restore
        /// and the access check here decide what the handlers see.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            // This page requires non-Manager admin access (shared customize pages with SuperAdmin)
            CheckSession(this.GetType().Name, SyleLioUserRoleUtility.GetAdminRoleList());

            // Every handler uses this service for lookups, saves, resets and rendering.
            _templateService = new NotificationTemplateService();

            // Determine which tab to highlight based on user role
            bool isSuperAdmin = SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser);
            // Super admins get the Client tab highlighted and other admins get Home, with the same
            // sub-tab in both cases.
            string homeTab = isSuperAdmin ? NavigationTabs.m_ClientTab : NavigationTabs.m_HomeTab;
            SetCurrentTab(homeTab, NavigationTabs.m_ClientTabUpdateSettingsEmail, null);

            if (!IsPostBack)
            {
                InitializePage();
            }
            else
            {
                // Resets the label colours that ValdiateInputFields may have turned red on the
                // previous postback, so only fields that fail this time are highlighted.
                lblTemplateNameLabel.ForeColor = System.Drawing.Color.Black;
                lblBodyLabel.ForeColor = System.Drawing.Color.Black;
                lblSubjectLabel.ForeColor = System.Drawing.Color.Black;
                lblFromNameLabel.ForeColor = System.Drawing.Color.Black;
                lblFromAddressLabel.ForeColor = System.Drawing.Color.Black;

                // Restore state needed for postback event handling
                RestoreStateFromViewState();

                // The tenant text box is refilled from the restored name so that it keeps its
                // value across postbacks.
                tbxTenantName.Text = _tenantName;

                // Re-validate access on every postback (defense in depth)
                if (!ValidateAccessOnPostback())
                {
                    // The flag stops btnSave_Click and btnResetDefault_Click later in this
                    // request. Returning here also skips SetPageTitle, so the access-denied panel
                    // is what the user sees.
                    _accessDenied = true;
                    return;
                }

                // Reapplies transport-based visibility on every postback. On postbacks it does not
                // rebuild the content format list, so the user's selection is kept.
                ConfigureUiForNotificationType();
            }

            // Labels and button text come from system messages and are reapplied on every request
            // that gets past the access check.
            SetPageTitle();
        }

        /// <summary>
        /// The order of calls matters. ParseQueryString and ValidateAccess set _partnerId,
        /// _templateCode and _notificationType, and the dropdown builders and loaders below read
        /// them. StoreStateInViewState then persists the final values for postbacks.
        /// </summary>
        private void InitializePage()
        {
            if (!ParseQueryString())
            {
                // Both paths of ParseQueryString return true.
                ShowAccessDenied("Invalid or missing parameters.");
                return;
            }

            // ValidateAccess shows its own denial message, so this branch only stops the setup.
            if (!ValidateAccess())
            {
                return;
            }

            // Populate template code dropdown
            LoadTemplateCodeDropdown();

            // Configure UI for notification type (needed before LoadTemplate for subject visibility)
            ConfigureUiForNotificationType();

            // Runs after ConfigureUiForNotificationType so that the content format dropdown
            // already has items when LoadTemplate selects a value with FindByValue.
            LoadTemplate();
            SetTenantInfo();
            // Needs _templateCode, which ValidateAccess or SetDefaultValues has filled by now.
            LoadPlaceholders();

            // For a new template this writes _id (-1) as TemplateId, replacing the 0 that
            // SetDefaultValues stored. btnSave_Click treats both values as an add, because it only
            // updates when the id is greater than 0.
            StoreStateInViewState();

            ViewState["ReturnUrl"] = _returnUrl;
        }

        /// <summary>
        /// Fills _partnerId, _id, _returnUrl and, for new templates, _notificationType from the
        /// session and query string. It does not touch the database.
        /// </summary>
        private bool ParseQueryString()
        {
            var isSuperAdmin = SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser);
            var currentUserPartnerId = m_ospSession.CurrentUser.PartnerId;

            // A non-super admin is always pinned to their own tenant, whatever filter is in
            // session. Only a super admin can use the FilterPartnerId filter set elsewhere in the
            // session.
            if (!isSuperAdmin)
            {
                _partnerId = currentUserPartnerId;
            }
            else if (Session["FilterPartnerId"] != null)
            {
                _partnerId = (int)Session["FilterPartnerId"];
            }
            else
            {
                _partnerId = currentUserPartnerId;
            }

            if (Session["NotificationTemplateId"] != null)
            {
                // The id is read once and then cleared. A later first load without a new session
                // value therefore opens the page as a new template.
                _id = (int)Session["NotificationTemplateId"];
                Session["NotificationTemplateId"] = null;
            }

            if (Session["NotificationReturnUrl"] != null)
            {
                _returnUrl = (string)Session["NotificationReturnUrl"];
            }

            // Only new templates take their transport from the query string. For an existing
            // template, ValidateAccess later replaces it with the stored transport.
            if (_isNewTemplate)
            {
                var typeParam = Request.QueryString["type"];
                int typeValue;
                if (!typeParam.IsNullOrEmpty() && int.TryParse(typeParam, out typeValue))
                {
                    // Any integer is cast as it is. A value outside Email, Sms and IVR reaches the
                    // default branches of the transport switches, which hide the email fields and
                    // the send-test button.
                    _notificationType = (NotificationTransportEnum)typeValue;
                }
                else
                {
                    // A missing or non-numeric "type" parameter falls back to Email.
                    _notificationType = NotificationTransportEnum.Email;
                }
                return true;
            }

            return true;
        }

        /// <summary>
        /// Runs only on first load. For an existing template it reads the stored row and takes
        /// tenant, code and transport from it, overriding anything from session or query string. It
        /// then allows super admins, or users whose tenant matches _partnerId.
        /// </summary>
        private bool ValidateAccess()
        {
            var isSuperAdmin = SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser);
            var currentUserPartnerId = m_ospSession.CurrentUser.PartnerId;

            if (!_isNewTemplate)
            {
                // If Connect returns false, the row is not read and the tenant check below runs
                // against the values from ParseQueryString.
                using (var db = new Connection())
                {
                    if (db.Connect(false))
                    {
                        db.OpenConnection();
                        var template = _templateService.GetTemplate(db, _id);
                        if (template == null)
                        {
                            ShowAccessDenied("Template not found.");
                            return false;
                        }

                        // A system flag or a null tenant both count as system-level, and both need
                        // super admin.
                        if (template.IsSystemTemplate || !template.PartnerId.HasValue)
                        {
                            if (!isSuperAdmin)
                            {
                                WriteRoleViolationAudit(GetType().Name, "Attempted to edit system template without SuperAdmin permission");
                                var deniedMsg = GetSystemMessage("frmTitleEditMessageNotification_aspxLabelSystemTemplateEditDenied");
                                // Falls back to a fixed English message when the system message is
                                // empty or comes back as an error text.
                                if (string.IsNullOrEmpty(deniedMsg) || deniedMsg.Contains("Internal Error"))
                                    deniedMsg = "System templates can only be edited by Super Administrators.";
                                ShowAccessDenied(deniedMsg);
                                return false;
                            }
                        }

                        // A null tenant maps to the -1 global sentinel. A non-super admin's own
                        // tenant is never -1, so that user is denied below for global rows.
                        _partnerId = template.PartnerId ?? -1;
                        _templateCode = template.TemplateCode;
                        _notificationType = template.NotificationType;
                    }
                }
            }

            // Super admins may open any tenant's template, and also new templates for the tenant
            // chosen in ParseQueryString.
            if (isSuperAdmin)
            {
                return true;
            }

            if (_partnerId == currentUserPartnerId)
            {
                return true;
            }

            WriteRoleViolationAudit(GetType().Name, "Attempted to access template for partnerId " + _partnerId + " without permission");
            ShowAccessDenied("You do not have permission to access this template.");
            return false;
        }

        /// <summary>
        /// Re-validates partner ownership on every postback to prevent spoofed hidden field attacks.
        /// </summary>
        private bool ValidateAccessOnPostback()
        {
            var isSuperAdmin = SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser);
            var currentUserPartnerId = m_ospSession.CurrentUser.PartnerId;

            // Reject global template access for non-SuperAdmins
            if (_partnerId == -1 && !isSuperAdmin)
            {
                WriteRoleViolationAudit(GetType().Name, "Postback: Attempted to edit global template without SuperAdmin permission");
                ShowAccessDenied("You do not have permission to edit global templates.");
                return false;
            }

            // Reject partner mismatch for non-SuperAdmins
            if (!isSuperAdmin && _partnerId != currentUserPartnerId)
            {
                WriteRoleViolationAudit(GetType().Name, "Postback: Attempted to modify template for partnerId " + _partnerId + " without permission");
                ShowAccessDenied("You do not have permission to modify this template.");
                return false;
            }

            return true;
        }

        private void ShowAccessDenied(string message)
        {
            // Hides the whole editor, so none of the inputs or buttons render while the denial
            // message shows.
            pnlEditor.Visible = false;
            pnlAccessDenied.Visible = true;
            lblAccessDenied.Text = message;
        }

        /// <summary>
        /// Chooses between an editable tenant dropdown and a read-only tenant name, and fills
        /// _tenantName for the read-only case. Nothing changes if Connect returns false.
        /// </summary>
        private void SetTenantInfo()
        {
            var isSuperAdmin = SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser);

            using (var db = new Connection())
            {
                if (db.Connect(false))
                {
                    db.OpenConnection();

                    // SuperAdmin can see and change the tenant dropdown
                    if (isSuperAdmin && _isNewTemplate)
                    {
                        tbxTenantName.Visible = false;
                        ddlPartner.Visible = true;
                        SyleLioControlUtility.PopulatePartner(db, ddlPartner, _partnerId, false);
                    }
                    else
                    {
                        tbxTenantName.Visible = true;
                        ddlPartner.Visible = false;

                        if (_partnerId == -1)
                        {
                            // A -1 tenant shows the global label, or a fixed English fallback when
                            // the message lookup is empty or an error text.
                            _tenantName = GetSystemMessage("GEN_LabelGlobalTemplate");
                            if (string.IsNullOrEmpty(_tenantName) || _tenantName.Contains("Internal Error"))
                                _tenantName = "Global (All Tenants)";
                        }
                        else
                        {
                            _tenantName = WebUtil.GetPartnerName(db, _partnerId);
                        }
                        tbxTenantName.Text = _tenantName;
                    }
                }
            }
        }

        /// <summary>
        /// Fills the form for a new template from system defaults, and for an existing one from its
        /// stored row. It falls back to defaults if the row is no longer there. After a successful
        /// reset, btnResetDefault_Click calls it again to reload the form.
        /// </summary>
        private void LoadTemplate()
        {
            using (var db = new Connection())
            {
                if (!db.Connect(false))
                {
                    return;
                }

                db.OpenConnection();
                NotificationTemplate template = null;

                if (_isNewTemplate)
                {
                    SetDefaultValues(db);
                    return;
                }

                template = _templateService.GetTemplate(db, _id);
                // Evaluated before the null check so that a missing row counts as not a system
                // template.
                _isSystemTemplate = template != null && template.IsSystemTemplate;
                if (template != null)
                {
                    PopulateFormFromTemplate(template);
                }
                else
                {
                    SetDefaultValues(db);
                }

                if(_isSystemTemplate)
                {
                    bool isSuperAdmin = SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser);
                    // A system template stays read-only unless the user is a super admin and the
                    // code is TenantWelcomeLetter, compared without regard to case. For example, a
                    // super admin opening the system PasswordReset template still gets a locked
                    // form.
                    if (!isSuperAdmin || !string.Equals(_templateCode, SyleLioClassLib.Enums.NotificationTemplateEnum.TenantWelcomeLetter.ToString(), StringComparison.OrdinalIgnoreCase))
                    {
                        var infoMsg = new System.Collections.ArrayList();
                        var infoMsgColor = new System.Collections.ArrayList();
                        infoMsg.Add("This is a system template. Changes to this template are not permitted. If you want to change it, create your own new template.");
                        infoMsgColor.Add(System.Drawing.Color.Red);
                        DisplayFormErrorMsg(infoMsg, infoMsgColor);
                        // Locks the inputs and the save and reset buttons while Close stays
                        // usable. Controls are server-side, so the lock also holds on later
                        // postbacks unless other code enables them again.
                        DisabledForm();
                    }
                }
            }
        }

        /// <summary>
        /// Copies a stored row into the form and page fields, and puts the id and version in
        /// ViewState for btnSave_Click.
        /// </summary>
        private void PopulateFormFromTemplate(NotificationTemplate template)
        {
            _partnerId = template.PartnerId ?? -1;
            _templateCode = template.TemplateCode;
            _notificationType = template.NotificationType;

            // Selects the code only when the dropdown offers it. A row whose code is not in the
            // list for its transport leaves the first item selected.
            if (ddlTemplateCode.Items.FindByValue(template.TemplateCode) != null)
            {
                ddlTemplateCode.SelectedValue = template.TemplateCode;
            }
            // An existing template's code cannot change. Because the dropdown is disabled,
            // btnSave_Click uses _templateCode instead of the dropdown value.
            ddlTemplateCode.Enabled = false;
            tbxNotificationType.Text = NotificationTemplateService.GetNotificationTypeDisplayName(template.NotificationType);

            tbxTemplateName.Text = template.TemplateName;

            chkIsDefault.Checked = template.IsDefault;
            chkIsActive.Checked = template.IsActive;

            tbxFromName.Text = template.FromName;
            tbxFromAddress.Text = template.FromAddress;
            tbxSubject.Text = template.Subject;

            // Dropdown values are the enum's integer as a string, so a format is matched by number
            // and not by name.
            var contentFormatValue = ((int)template.ContentFormat).ToString();
            if (ddlContentFormat.Items.FindByValue(contentFormatValue) != null)
            {
                ddlContentFormat.SelectedValue = contentFormatValue;
            }
            ViewState["ContentFormat"] = contentFormatValue;
            UpdatePreviewButtonVisibility();

            tbxBody.Text = template.Body;

            ViewState["TemplateId"] = template.Id;
            // btnSave_Click passes this version back to UpdateTemplate.
            ViewState["Version"] = template.Version;
        }

        /// <summary>
        /// Prepares the form for a new template. It selects the first available code and prefills
        /// sender, subject, body and format from the effective template that the service returns
        /// for that code with no tenant.
        /// </summary>
        private void SetDefaultValues(Connection conn)
        {
            // Default to first template in dropdown
            if (ddlTemplateCode.Items.Count > 0)
            {
                ddlTemplateCode.SelectedIndex = 0;
                // An empty dropdown leaves _templateCode as it was, and then the name and content
                // prefill below are skipped.
                _templateCode = ddlTemplateCode.SelectedValue;
            }
            ddlTemplateCode.Enabled = true;
            tbxNotificationType.Text = NotificationTemplateService.GetNotificationTypeDisplayName(_notificationType);

            // Set a meaningful default template name
            tbxTemplateName.Text = !string.IsNullOrEmpty(_templateCode) ? _templateCode + " ("+NotificationTemplateService.GetNotificationTypeDisplayName(_notificationType)+")" : string.Empty;

            chkIsDefault.Checked = true;
            chkIsActive.Checked = true;

            // Pre-load the system template content for the initial template code
            NotificationTemplateEnum templateCodeEnum;
            // Codes that do not parse as NotificationTemplateEnum leave sender, subject and body
            // untouched.
            if (!string.IsNullOrEmpty(_templateCode) && Enum.TryParse(_templateCode, out templateCodeEnum))
            {
                // A null tenant asks the service for content that does not depend on any tenant,
                // which becomes the starting content of the new template.
                var systemTemplate = _templateService.GetEffectiveTemplate(conn, null, templateCodeEnum, _notificationType);
                if (systemTemplate != null)
                {
                    tbxFromName.Text = systemTemplate.FromName;
                    tbxFromAddress.Text = systemTemplate.FromAddress;
                    tbxSubject.Text = systemTemplate.Subject;
                    tbxBody.Text = systemTemplate.Body;

                    var contentFmtValue = ((int)systemTemplate.ContentFormat).ToString();
                    if (ddlContentFormat.Items.FindByValue(contentFmtValue) != null)
                    {
                        ddlContentFormat.SelectedValue = contentFmtValue;
                    }
                    ViewState["ContentFormat"] = contentFmtValue;
                    UpdatePreviewButtonVisibility();
                }
            }

            // A TemplateId of 0 makes btnSave_Click add a new row instead of updating one. A new
            // template starts at version 1.
            ViewState["TemplateId"] = 0;
            ViewState["Version"] = 1;
        }

        /// <summary>
        /// Rebuilds the placeholder list for the current code. The list always starts with an entry
        /// whose value is empty, so that nothing is preselected.
        /// </summary>
        private void LoadPlaceholders()
        {
            ddlPlaceholders.Items.Clear();
            ddlPlaceholders.Items.Add(new ListItem("-- Select Placeholder --", ""));

            // With no code there are no placeholders to offer, and only the prompt entry remains.
            if (string.IsNullOrEmpty(_templateCode))
            {
                return;
            }

            var placeholders = _templateService.GetPlaceholdersForTemplateCode(_templateCode);

            // Sort alphabetically by DisplayText instead of the order of the enum values
            placeholders.Sort((PlaceholderInfo a, PlaceholderInfo b) =>
                string.Compare(a.DisplayText, b.DisplayText, StringComparison.OrdinalIgnoreCase)
            );

            foreach (var placeholder in placeholders)
            {
                // The visible text is the friendly DisplayText, and the value is the placeholder
                // token that goes into the body.
                ddlPlaceholders.Items.Add(new ListItem(placeholder.DisplayText, placeholder.Placeholder));
            }
        }

        /// <summary>
        /// Offers only the template codes that belong to the current transport. Any transport other
        /// than Email, Sms and IVR gets an empty list.
        /// </summary>
        private void LoadTemplateCodeDropdown()
        {
            ddlTemplateCode.Items.Clear();

            // Build list based on notification type
            List<NotificationTemplateEnum> availableCodes = new List<NotificationTemplateEnum>();

            switch (_notificationType)
            {
                case NotificationTransportEnum.Email:
                    // The eight standard email codes are always offered for email.
                    availableCodes.AddRange(new[]
                    {
                        NotificationTemplateEnum.OtpDelivery,
                        NotificationTemplateEnum.UserEnrollment,
                        NotificationTemplateEnum.PasswordReset,
                        NotificationTemplateEnum.DeviceActivation,
                        NotificationTemplateEnum.PasswordChanged,
                        NotificationTemplateEnum.AccountLocked,
                        NotificationTemplateEnum.AccountUnlocked,
                        NotificationTemplateEnum.LoginInformation
                    });

                    // Add TenantWelcomeLetter when it is the current or requested template code
                    if (_templateCode == NotificationTemplateEnum.TenantWelcomeLetter.ToString() ||
                        Request.QueryString["code"] == NotificationTemplateEnum.TenantWelcomeLetter.ToString())
                    {
                        // TenantWelcomeLetter is offered only when it is the loaded code or the
                        // "code" query parameter names it exactly (a case-sensitive comparison).
                        // Other email templates never offer it.
                        availableCodes.Add(NotificationTemplateEnum.TenantWelcomeLetter);
                    }
                    break;
                case NotificationTransportEnum.Sms:
                    availableCodes.AddRange(new[]
                    {
                        NotificationTemplateEnum.OtpDeliveryViaSms,
                        NotificationTemplateEnum.YesNoPush,
                        NotificationTemplateEnum.DeviceActivationSms
                    });
                    break;
                case NotificationTransportEnum.IVR:
                    availableCodes.AddRange(new[]
                    {
                        NotificationTemplateEnum.OtpDeliveryViaIvr,
                        NotificationTemplateEnum.IvrAuthenticationSuccess,
                        NotificationTemplateEnum.IvrAuthenticationFailure
                    });
                    break;
            }

            foreach (var templateCode in availableCodes)
            {
                // Create a more readable display name
                string displayName = GetTemplateDisplayName(templateCode);
                // Item text combines the code and its display name, for example "PasswordReset -
                // Password Reset", and the value is the bare code "PasswordReset".
                ddlTemplateCode.Items.Add(new ListItem($"{templateCode} - {displayName}", templateCode.ToString()));
            }

            // Restore selected template code if available
            if (!string.IsNullOrEmpty(_templateCode) && ddlTemplateCode.Items.FindByValue(_templateCode) != null)
            {
                ddlTemplateCode.SelectedValue = _templateCode;
            }
        }

        /// <summary>
        /// Maps each known code to its English label. Codes without a case fall back to the enum
        /// name.
        /// </summary>
        private string GetTemplateDisplayName(NotificationTemplateEnum templateCode)
        {
            switch (templateCode)
            {
                case NotificationTemplateEnum.OtpDelivery:
                    return "Send OTP";
                case NotificationTemplateEnum.UserEnrollment:
                    return "User Enrollment";
                case NotificationTemplateEnum.PasswordReset:
                    return "Password Reset";
                case NotificationTemplateEnum.DeviceActivation:
                    return "Device Activation";
                case NotificationTemplateEnum.PasswordChanged:
                    return "Password Changed";
                case NotificationTemplateEnum.AccountLocked:
                    return "Account Locked";
                case NotificationTemplateEnum.AccountUnlocked:
                    return "Account Unlocked";
                case NotificationTemplateEnum.LoginInformation:
                    return "Login Information";
                case NotificationTemplateEnum.TenantWelcomeLetter:
                    return "Tenant Welcome Letter";
                case NotificationTemplateEnum.OtpDeliveryViaSms:
                    return "Send OTP via SMS";
                case NotificationTemplateEnum.YesNoPush:
                    return "Push Yes/No Question SMS";
                case NotificationTemplateEnum.DeviceActivationSms:
                    return "Device Activation SMS";
                case NotificationTemplateEnum.OtpDeliveryViaIvr:
                    return "IVR OTP Delivery";
                case NotificationTemplateEnum.IvrAuthenticationSuccess:
                    return "IVR Authentication Success";
                case NotificationTemplateEnum.IvrAuthenticationFailure:
                    return "IVR Authentication Failure";
                default:
                    return templateCode.ToString();
            }
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Fires only while the code dropdown is enabled, which is for new templates before their
        /// first save. It replaces sender, subject, body and format with the no-tenant content for
        /// the new code, so any unsaved edits to those fields are lost.
        /// </summary>
        protected void ddlTemplateCode_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Auto-populate placeholders when template code changes
            if (!string.IsNullOrEmpty(ddlTemplateCode.SelectedValue))
            {
                _templateCode = ddlTemplateCode.SelectedValue;
                // Saved at once so that later postbacks, and the save when the dropdown is
                // disabled, see the new code.
                ViewState["TemplateCode"] = _templateCode;

                // Restore other key properties needed for template lookup
                if (ViewState["NotificationType"] != null)
                {
                    _notificationType = (NotificationTransportEnum)(int)ViewState["NotificationType"];
                }
                if (ViewState["PartnerId"] != null)
                {
                    _partnerId = (int)ViewState["PartnerId"];
                }

                // Load the system template content for the selected template code
                using (var db = new Connection())
                {
                    if (db.Connect(false))
                    {
                        db.OpenConnection();

                        NotificationTemplateEnum templateCodeEnum;
                        // An unparsable code skips the content prefill but still refreshes the
                        // placeholder list below.
                        if (Enum.TryParse(_templateCode, out templateCodeEnum))
                        {
                            var systemTemplate = _templateService.GetEffectiveTemplate(db, null, templateCodeEnum, _notificationType);
                            if (systemTemplate != null)
                            {
                                tbxFromName.Text = systemTemplate.FromName;
                                tbxFromAddress.Text = systemTemplate.FromAddress;
                                tbxSubject.Text = systemTemplate.Subject;
                                tbxBody.Text = systemTemplate.Body;

                                var contentFmtValue = ((int)systemTemplate.ContentFormat).ToString();
                                if (ddlContentFormat.Items.FindByValue(contentFmtValue) != null)
                                {
                                    ddlContentFormat.SelectedValue = contentFmtValue;
                                }
                                ViewState["ContentFormat"] = contentFmtValue;
                                UpdatePreviewButtonVisibility();
                            }
                        }

                        // Reloads the placeholders for the new code. It runs only when the
                        // database connection succeeded.
                        LoadPlaceholders();
                    }
                }

                // Rebuilt in the same form that SetDefaultValues uses, so any name the user typed
                // is replaced.
                tbxTemplateName.Text = _templateCode + " (" + NotificationTemplateService.GetNotificationTypeDisplayName(_notificationType) + ")";

            }
        }

        /// <summary>
        /// Configure the UI based on the current notification type.
        /// </summary>
        private void ConfigureUiForNotificationType()
        {
            // Build dynamic dropdowns only on first page load, not on subsequent postbacks
            if (!IsPostBack)
            {
                // Rebuilt only on first load. On postbacks the list comes back from ViewState, and
                // clearing it would lose the user's chosen format.
                BuildContentFormatDropdown();
            }

            switch (_notificationType)
            {
                case NotificationTransportEnum.Email:
                    // Email: show all email fields
                    pnlEmailFields.Visible = true;
                    btnSendTest.Visible = true;
                    ddlContentFormat.Enabled = true;
                    // For email, the preview button follows the selected format. The other
                    // transports always hide it.
                    UpdatePreviewButtonVisibility();
                    break;

                case NotificationTransportEnum.Sms:
                    // SMS: hide email-specific fields (From Address, Subject)
                    pnlEmailFields.Visible = false;
                    btnSendTest.Visible = true;
                    btnPreviewHtml.Visible = false;
                    ddlContentFormat.Enabled = false;
                    break;

                case NotificationTransportEnum.IVR:
                    // IVR: hide email-specific fields (From Address, Subject)
                    pnlEmailFields.Visible = false;
                    btnSendTest.Visible = true;
                    btnPreviewHtml.Visible = false;
                    ddlContentFormat.Enabled = false;
                    break;

                // Any transport value not listed above hides the email fields, test send and
                // preview, and locks the format.
                default:
                    pnlEmailFields.Visible = false;
                    btnSendTest.Visible = false;
                    btnPreviewHtml.Visible = false;
                    ddlContentFormat.Enabled = false;
                    break;
            }
            tbxNotificationType.Text = NotificationTemplateService.GetNotificationTypeDisplayName(_notificationType);

            // Show character count for SMS/IVR
            var maxLength = NotificationTemplateService.GetMaxBodyLength(_notificationType);
            // A limit of 0 or below means no counter. For example, a limit of 160 shows "0 / 160
            // characters" until something else updates the label.
            if (maxLength > 0)
            {
                lblCharCount.Text = $"0 / {maxLength} characters";
                lblCharCount.Visible = true;
            }
            else
            {
                lblCharCount.Visible = false;
            }
        }

        /// <summary>
        /// Build the content format dropdown based on notification type.
        /// SMS/IVR only support text; email supports both text and HTML.
        /// </summary>
        private void BuildContentFormatDropdown()
        {
            ddlContentFormat.Items.Clear();

            if (_notificationType == NotificationTransportEnum.Email)
            {
                ddlContentFormat.Items.Add(new ListItem(SyleLioClassLib.Constants.EmailFormat.Text.Name, ((int)NotificationContentFormatEnum.Text).ToString()));
                ddlContentFormat.Items.Add(new ListItem(SyleLioClassLib.Constants.EmailFormat.Html.Name, ((int)NotificationContentFormatEnum.Html).ToString()));
            }
            else
            {
                ddlContentFormat.Items.Add(new ListItem(SyleLioClassLib.Constants.EmailFormat.Text.Name, ((int)NotificationContentFormatEnum.Text).ToString()));
            }
        }

        /// <summary>
        /// Show or hide the HTML preview button based on content format selection.
        /// </summary>
        private void UpdatePreviewButtonVisibility()
        {
            // Compares against the integer string used for the Html item.
            bool isHtml = (ddlContentFormat.SelectedValue == ((int)NotificationContentFormatEnum.Html).ToString());
            // The button shows only for email with Html selected. For example, switching an email
            // template to Text hides it.
            btnPreviewHtml.Visible = isHtml && _notificationType == NotificationTransportEnum.Email;
        }

        protected void ddlContentFormat_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Restore state before making changes
            RestoreStateFromViewState();

            // Kept in ViewState alongside the dropdown so the chosen format survives later
            // postbacks.
            ViewState["ContentFormat"] = ddlContentFormat.SelectedValue;
            UpdatePreviewButtonVisibility();
        }

        /// <summary>
        /// Handle partner dropdown changes for SuperAdmin.
        /// </summary>
        protected void ddlPartner_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Restore state to get TemplateCode, NotificationType, and TemplateId
            RestoreStateFromViewState();

            int newPartnerId;
            // A non-numeric value leaves the tenant as it was.
            if (int.TryParse(ddlPartner.SelectedValue, out newPartnerId))
            {
                _partnerId = newPartnerId;
                ViewState["PartnerId"] = _partnerId;
            }
        }

        /// <summary>
        /// Persists the page fields that postback handlers need. Every key written here is read
        /// back by RestoreStateFromViewState, so the two methods must change together.
        /// </summary>
        private void StoreStateInViewState()
        {
            ViewState["PartnerId"] = _partnerId;
            ViewState["TemplateCode"] = _templateCode;
            ViewState["TemplateId"] = _id;
            // Stored as an int and cast back to the enum on restore.
            ViewState["NotificationType"] = (int)_notificationType;
            ViewState["ReturnUrl"] = _returnUrl;
            ViewState["TenantName"] = _tenantName;
            ViewState["IsSystemTemplate"] = _isSystemTemplate;

        }

        /// <summary>
        /// Rebuilds the page fields from ViewState. A missing key keeps the field's initial value,
        /// except the template code, which becomes an empty string.
        /// </summary>
        private void RestoreStateFromViewState()
        {
            if (ViewState["IsSystemTemplate"] != null)
            {
                _isSystemTemplate = (bool)ViewState["IsSystemTemplate"];
            }

            if (ViewState["PartnerId"] != null)
            {
                _partnerId = (int)ViewState["PartnerId"];
            }
            // An empty code makes LoadPlaceholders stop after the prompt entry and makes
            // btnSave_Click reject the save when the code dropdown is disabled.
            _templateCode = ViewState["TemplateCode"] as string ?? string.Empty;
            if (ViewState["NotificationType"] != null)
            {
                _notificationType = (NotificationTransportEnum)(int)ViewState["NotificationType"];
            }
            if (ViewState["TemplateId"] != null)
            {
                _id = (int)ViewState["TemplateId"];
            }
            if (ViewState["ReturnUrl"] != null)
            {
                _returnUrl = ViewState["ReturnUrl"].ToString();
            }
            if (ViewState["TenantName"] != null)
            {
                _tenantName = ViewState["TenantName"].ToString();
            }
        }

        /// <summary>
        /// Returns false when a required field is empty. It then fills items with messages and
        /// colors with one Color per message at the same index, and turns the matching labels red.
        /// On success it builds the audit text from the form values.
        /// </summary>
        protected bool ValdiateInputFields(out ArrayList items, out ArrayList colors, out string auditDetail)
        {
            bool isValidationError = false;
            items = new ArrayList();
            colors = new ArrayList();

            StringBuilder details = new StringBuilder();
            // Callers get an empty audit text whenever validation fails.
            auditDetail = details.ToString();

            if (tbxTemplateName.Text.IsNullOrEmpty())
            {
                lblTemplateNameLabel.ForeColor = System.Drawing.Color.Red;
                colors.Add(System.Drawing.Color.Red);
                items.Add(GetSystemMessage("frmTitleEditMessageNotification_aspxMsgTemplateNameRequired"));
                isValidationError = true;
            }
            if (tbxBody.Text.IsNullOrEmpty())
            {
                lblBodyLabel.ForeColor = System.Drawing.Color.Red;
                colors.Add(System.Drawing.Color.Red);
                items.Add(GetSystemMessage("frmTitleEditMessageNotification_aspxMsgBodyRequired"));
                isValidationError = true;
            }

            // Validate email-specific required fields
            if (_notificationType == NotificationTransportEnum.Email)
            {
                if (tbxFromName.Text.IsNullOrEmpty())
                {
                    lblFromNameLabel.ForeColor = System.Drawing.Color.Red;
                    colors.Add(System.Drawing.Color.Red);
                    items.Add(GetSystemMessage("frmTitleEditMessageNotification_aspxMsgFromNameRequired"));
                    isValidationError = true;
                }
                if (tbxFromAddress.Text.IsNullOrEmpty())
                {
                    lblFromAddressLabel.ForeColor = System.Drawing.Color.Red;
                    colors.Add(System.Drawing.Color.Red);
                    items.Add(GetSystemMessage("frmTitleEditMessageNotification_aspxMsgFromAddressRequired"));
                    isValidationError = true;
                }
                if (tbxSubject.Text.IsNullOrEmpty())
                {
                    lblSubjectLabel.ForeColor = System.Drawing.Color.Red;
                    colors.Add(System.Drawing.Color.Red);
                    items.Add(GetSystemMessage("frmTitleEditMessageNotification_aspxMsgSubjectRequired"));
                    isValidationError = true;
                }
            }

            if (isValidationError)
            {
                AddToastErrorMessage(this.Page, GetType(), GetSystemMessage("frmTitleEditMessageNotification_aspxMsgValidationErrors"));
                return false;
            }

            // Capture audit information.
            details.Append(FormatAuditModificationChangeItem(lblTemplateNameLabel.Text, tbxTemplateName.Text, isTrackable: true));
            details.Append(FormatAuditModificationChangeItem(lblTemplateCodeLabel.Text, ddlTemplateCode.SelectedValue, isTrackable: true));
            details.Append(FormatAuditModificationChangeItem(lblIsActiveLabel.Text, chkIsActive.Checked, isTrackable: true));
            details.Append(FormatAuditModificationChangeItem(lblContentFormatLabel.Text, ddlContentFormat.SelectedValue, isTrackable: true));
            details.Append(FormatAuditModificationChangeItem(lblFromAddressLabel.Text, tbxFromAddress.Text, isTrackable: true));
            details.Append(FormatAuditModificationChangeItem(lblFromNameLabel.Text, tbxFromName.Text, isTrackable: true));
            details.Append(FormatAuditModificationChangeItem(lblSubjectLabel.Text, tbxSubject.Text, isTrackable: true));
            // Limits the audited body to 250 characters plus "...". A 400-character body is logged
            // as its first 250 characters followed by "...", which is 253 characters.
            var bodyAuditText = tbxBody.Text.Length <= 250 ? tbxBody.Text : tbxBody.Text.Substring(0, 250) + "...";
            details.Append(FormatAuditModificationChangeItem(lblBodyLabel.Text, bodyAuditText, isTrackable: true));
            auditDetail = details.ToString();

            return true;
        }

        #endregion

        #region Button Handlers

        /// <summary>
        /// Validates the form, then adds or updates the template, writes an audit record either
        /// way, and shows a toast with the result. A successful add switches the page into edit
        /// mode for that new id.
        /// </summary>
        protected void btnSave_Click(object sender, EventArgs e)
        {
            ArrayList items;
            ArrayList colors;
            string auditDetail;

            // Set by Page_Load when the postback access check failed, so nothing is written.
            if (_accessDenied)
            {
                return;
            }

            if (!ValdiateInputFields(out items, out colors, out auditDetail))
            {
                DisplayFormErrorMsg(items, colors);
                AddToastErrorMessage(this.Page, GetType(), "There are errors that must be corrected.");
                return;
            }

            // Restores after validation because validation reads only controls, while the save
            // needs _partnerId, _templateCode, _notificationType and _isSystemTemplate.
            RestoreStateFromViewState();

            // Capture SuperAdmin selected partner from the partner dropdown.
            int selectedPartnerId;
            // The visible dropdown (a super admin's new template) takes precedence over the stored
            // tenant.
            if (ddlPartner.Visible && int.TryParse(ddlPartner.SelectedValue, out selectedPartnerId))
            {
                _partnerId = selectedPartnerId;
            }

            // Get template code from dropdown or view state
            var templateCode = ddlTemplateCode.Enabled ? ddlTemplateCode.SelectedValue : _templateCode;
            if (string.IsNullOrEmpty(templateCode))
            {
                AddToastErrorMessage(this.Page, GetType(), "Template Code is required.");
                return;
            }

            using (var db = new Connection())
            {
                if (!db.Connect(false))
                {
                    AddToastErrorMessage(this.Page, GetType(), "Failed to connect to database.");
                    return;
                }

                db.OpenConnection();

                // A TemplateId of 0 or -1 means a new template. A missing or non-int entry counts
                // as 0.
                var templateId = (ViewState["TemplateId"] is int temp ? temp : 0);
                var version = (ViewState["Version"] is int ver ? ver : 1);

                var contentFormatEnum = NotificationContentFormatEnum.Text;

                // A value that does not parse leaves the format as Text.
                if (int.TryParse(ddlContentFormat.SelectedValue, out int contentFormatValue))
                {
                    contentFormatEnum = (NotificationContentFormatEnum)contentFormatValue;
                }

                var template = new NotificationTemplate
                {
                    Id = templateId,
                    PartnerId = _partnerId == -1 ? (int?)null : _partnerId,
                    TemplateCode = templateCode,
                    TemplateName = tbxTemplateName.Text.Trim(),
                    NotificationType = _notificationType,
                    ContentFormat = contentFormatEnum,
                    FromName = tbxFromName.Text.Trim(),
                    FromAddress = tbxFromAddress.Text.Trim(),
                    Subject = tbxSubject.Text.Trim(),
                    Body = tbxBody.Text,
                    IsActive = chkIsActive.Checked,
                    IsDefault = chkIsDefault.Checked,
                    IsSystemTemplate = _isSystemTemplate,
                    Priority = NotificationPriorityEnum.Normal,
                    Version = version,
                    CreatedByUserId = m_ospSession.CurrentUser.Id,
                    ModifiedByUserId = m_ospSession.CurrentUser.Id
                };

                // Only a positive id updates an existing row. Anything else inserts a new one.
                bool isUpdate = (templateId > 0);
                bool success;

                if (isUpdate)
                {
                    success = _templateService.UpdateTemplate(db, template);
                }
                else
                {
                    template.CreatedDate = DateTime.UtcNow;
                    NotificationTemplate newTemplate = _templateService.AddTemplate(db, template);
                    success = (newTemplate != null);

                    if (success)
                    {
                        // From here on the page edits the new row. TemplateId is now positive, so
                        // later saves on this page go through UpdateTemplate.
                        template.Id = newTemplate.Id;
                        ViewState["TemplateId"] = newTemplate.Id;
                        ViewState["Version"] = newTemplate.Version;
                        // Locks the code of the saved template, as for any existing template.
                        ddlTemplateCode.Enabled = false;
                        _templateCode = templateCode;
                        ViewState["TemplateCode"] = _templateCode;
                        _id = template.Id;

                        var templateDoneMsg = GetSystemMessage("GEN_ButtonUpdate");
                        btlSave.Text = templateDoneMsg;
                        // The button labels switch to the update label. Page_Load already ran
                        // SetPageTitle for this request, so these values are the ones rendered.
                        btnSave.Text = templateDoneMsg;
                    }
                }

                // Read whatever the outcome, so a failed save can include the service's error in
                // the audit and the toast.
                string lastError = _templateService.GetLastError();
                AuditObjectAction auditAction = isUpdate ? AuditObjectAction.Update : AuditObjectAction.Add;

                // Written for success and failure alike. Failures use a DatabaseError result, an
                // Error severity and the service's last error instead of the field changes.
                WriteModifiedObjectAuditRecord(db,
                    _partnerId,
                    success ? AuditResultCode.Success : AuditResultCode.DatabaseError,
                    success ? AuditSeverity.Informational : AuditSeverity.Error,
                    AuditObjectType.NotificationTemplate,
                    auditAction,
                    templateCode,
                    success ? auditDetail : "Failed to save notification template. " + lastError);

                if (success)
                {
                    AddToastSuccessMessage(this.Page, GetType(),
                        isUpdate ? GetSystemMessage("frmTitleEditMessageNotification_aspxMsgTemplateUpdated") : GetSystemMessage("frmTitleEditMessageNotification_aspxMsgTemplateAdded"));

                    // Keeps the Version of the template object sent to the service in ViewState
                    // for the next save.
                    ViewState["Version"] = template.Version;

                    var titlePostUpdateMsg = GetSystemMessage("frmTitleEditMessageNotification_aspx");
                    // After a successful save the header shows the edit title, which replaces the
                    // add title a new template had.
                    lblPageHeader.Text = titlePostUpdateMsg ?? "";

                }
                else
                {
                    AddToastErrorMessage(this.Page, GetType(),
                    isUpdate ? GetSystemMessage("frmTitleEditMessageNotification_aspxMsgTemplateUpdateFailed") + " " + lastError : GetSystemMessage("frmTitleEditMessageNotification_aspxMsgTemplateAddFailed") + " " + lastError);
                }
            }
        }

        protected void btnCancel_Click(object sender, EventArgs e)
        {
            RedirectBack();
        }

        /// <summary>
        /// Asks the service to reset this tenant's template for the current code and transport to
        /// the system default, then reloads the form and ViewState from the result.
        /// </summary>
        protected void btnResetDefault_Click(object sender, EventArgs e)
        {
            if (_accessDenied)
            {
                return;
            }

            RestoreStateFromViewState();

            using (var db = new Connection())
            {
                if (!db.Connect(false))
                {
                    AddToastErrorMessage(this.Page, GetType(), "Failed to connect to database.");
                    return;
                }

                db.OpenConnection();

                bool success = _templateService.ResetToSystemDefault(db, _partnerId, _templateCode, _notificationType, m_ospSession.CurrentUser.Id);
                if (success)
                {
                    AddToastSuccessMessage(this.Page, GetType(), "Template has been reset to system default.");
                    // Reloads from the database using the restored _id, so the form shows what the
                    // reset stored.
                    LoadTemplate();
                    // LoadTemplate may have changed the tenant, code, transport and system flag,
                    // so they are persisted again.
                    StoreStateInViewState();
                }
                else
                {
                    AddToastErrorMessage(this.Page, GetType(), "Failed to reset template.");
                }
            }
        }

        /// <summary>
        /// Sends the unsaved form content to the current user as a test. It uses sample values for
        /// every placeholder and the real tenant when one can be loaded, and it never writes the
        /// template.
        /// </summary>
        protected void btnSendTest_Click(object sender, EventArgs e)
        {
            RestoreStateFromViewState();

            var notificationTypeName = NotificationTemplateService.GetNotificationTypeDisplayName(_notificationType);

            // Determine recipient based on notification type
            string recipient;
            // Email goes to the user's email address, and SMS and IVR go to the user's cell phone.
            // The handler stops with a toast if that contact is empty or the transport is not one
            // of these three.
            switch (_notificationType)
            {
                case NotificationTransportEnum.Email:
                    recipient = m_ospSession.CurrentUser.Email;
                    if (string.IsNullOrEmpty(recipient))
                    {
                        AddToastErrorMessage(this.Page, GetType(), "Cannot send test " + notificationTypeName + ": your account does not have an email address configured.");
                        return;
                    }
                    break;
                case NotificationTransportEnum.Sms:
                case NotificationTransportEnum.IVR:
                    recipient = m_ospSession.CurrentUser.CellPhone;
                    if (string.IsNullOrEmpty(recipient))
                    {
                        AddToastErrorMessage(this.Page, GetType(), "Cannot send test " + notificationTypeName + ": your account does not have a cell phone number configured.");
                        return;
                    }
                    break;
                default:
                    AddToastErrorMessage(this.Page, GetType(), "Send test is not supported for notification type '" + notificationTypeName + "'.");
                    return;
            }

            // Resolve content format
            var contentFormatEnum = NotificationContentFormatEnum.Text;
            int contentFormatValue;
            if (int.TryParse(ddlContentFormat.SelectedValue, out contentFormatValue))
            {
                contentFormatEnum = (NotificationContentFormatEnum)contentFormatValue;
            }

            // Build an unsaved template from current form state
            var testTemplate = new NotificationTemplate
            {
                TemplateCode = ddlTemplateCode.Enabled ? ddlTemplateCode.SelectedValue : _templateCode,
                TemplateName = tbxTemplateName.Text.Trim(),
                NotificationType = _notificationType,
                ContentFormat = contentFormatEnum,
                FromName = tbxFromName.Text.Trim(),
                FromAddress = tbxFromAddress.Text.Trim(),
                Subject = tbxSubject.Text.Trim(),
                Body = tbxBody.Text,
                IsActive = true
            };


            // A sample device object used only to fill device-related placeholders in the test.
            var testToken = new SyleLioClassLib.Database.TableDevice();

            testToken.UniqueIdentifier = "SAMPLE-TOKEN-ID-12345";
            testToken.PrintedSerialNumber = "SN-SAMPLE-001";
            testToken.DeviceType = 9;


            // Build placeholders with sample data for the test
            var builder = new PlaceholderBuilder
                {
                    User = m_ospSession.CurrentUser,
                    Token = testToken,
                    Otp = "123456",
                    OtpExpiration = "5",
                    Password = "••••••••",
                    LoginUrl = WebUtil.GetAuthServerRootDomain(Request),
                    ResetUrl = "",
                    ServerUrl = WebUtil.GetAuthServerRootDomain(Request),
                    SupportEmail = SyleLioConfiguration.SupportToEmailAddress ?? "support@vendor.example",
                    SupportPhone = SyleLioConfiguration.SupportContactPhoneNumber ?? "",
                    CurrentDate = DateTime.Now.ToString("yyyy-MM-dd"),
                    CurrentTime = DateTime.Now.ToString("HH:mm:ss"),
                    ActivateTokenLink = WebUtil.GetAuthServerRootDomain(Request) + "/activate.aspx",
                    ActivateDeviceUrl = WebUtil.GetAuthServerRootDomain(Request)+"/activate.aspx",
                    ActivateMobileTokenLink = WebUtil.GetAuthServerRootDomain(Request) + "/activate.aspx",
                    TokenKey = "SAMPLE-TOKEN-KEY",
                    QrCode = "[QR Code Image]",
                    Instructions = "Follow the instructions to complete setup.",
                    LockDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    FailedAttempts = 3,
                    MaxAttempts = 10,
                    IpAddress = GetIpAddressData()?.ToString() ?? "203.0.113.10",
                    Transaction = "TXN-SAMPLE-001",
                    ApprovalCode = "APPROVE-001",
                    Status = "Pending",
                    Account = m_ospSession.CurrentUser.LoginName ?? "testuser",
                    Reason = "Test notification",
                    AppName = "PelreZa",
                    Message = "This is a test notification message.",
                    Success = true,
                    LicenseDaysRemaining = 30,
                    LicenseExpirationDate = DateTime.Now.AddDays(30).ToString("yyyy-MM-dd"),
                    LicenseType = "Enterprise",
                    MaxUsers = "1000",
                    ProductVersion = "2025.4"
                };

            using (var db = new Connection())
            {
                if (db.Connect(false))
                {
                    db.OpenConnection();

                    // Load tenant info
                    var partnerInterface = new SyleLioClassLib.Database.InterfacePartner();
                    // Only a positive tenant id is looked up. The global -1 sentinel, or a failed
                    // connection, leaves the builder without a tenant.
                    var partner = _partnerId > 0 ? partnerInterface.GetPartner(db, _partnerId) : null;
                    if (partner != null)
                    {
                        builder.Tenant = partner;
                    }
                    
                }
            }

            var placeholders = builder.ToDictionary();

            // Ensure tenant.name is populated even if the row was not found
            if (!placeholders.ContainsKey("tenant.name") || placeholders["tenant.name"].Length == 0)
            {
                placeholders["tenant.name"] = _tenantName ?? "";
            }

            // Render body and subject
            var renderedBody = _templateService.RenderTemplate(testTemplate, placeholders);
            var renderedSubject = _templateService.RenderSubject(testTemplate.Subject, placeholders);

            // Prefix the subject so the recipient can identify it as a test
            renderedSubject = "TEST - " + renderedSubject;

            using (var db = new Connection())
            {
                if (!db.Connect(false))
                {
                    AddToastErrorMessage(this.Page, GetType(), "Failed to connect to database.");
                    return;
                }
                db.OpenConnection();

                // Send using the appropriate transport
                var notificationService = new NotificationService();
                NotificationResult result;

                try
                {
                    switch (_notificationType)
                    {
                        case NotificationTransportEnum.Email:
                            // Email bypasses template lookup and sends the rendered subject and
                            // body directly. The HTML flag follows the selected format.
                            result = notificationService.SendEmailDirect(
                                fromEmail: testTemplate.FromAddress,
                                fromName: testTemplate.FromName,
                                subject: renderedSubject,
                                body: renderedBody,
                                recipients: new List<string> { recipient },
                                isHtml: (contentFormatEnum == NotificationContentFormatEnum.Html)
                            );
                            break;

                        case NotificationTransportEnum.Sms:
                            // Build a NotificationRequest and send via API level SMS
                            var smsRequest = new NotificationRequest
                            {
                                PartnerId = _partnerId,
                                PartnerUserId = m_ospSession.CurrentUser.Id,
                                TemplateCode = Enum.TryParse(testTemplate.TemplateCode, out SyleLioClassLib.Enums.NotificationTemplateEnum smsTemplateEnumVal) ? smsTemplateEnumVal : SyleLioClassLib.Enums.NotificationTemplateEnum.OtpDeliveryViaSms,
                                NotificationType = NotificationTransportEnum.Sms,
                                Recipients = new List<string> { recipient },
                                Placeholders = placeholders,
                                IpAddressData = GetIpAddressData()
                            };

                            // Sent through the general notification path with the tenant, the code
                            // and the sample placeholders.
                            result = notificationService.SendNotification(db, smsRequest);
                            break;

                        case NotificationTransportEnum.IVR:
                            // Build a NotificationRequest and send via API level IVR (voice call)
                            var ivrRequest = new NotificationRequest
                            {
                                PartnerId = _partnerId,
                                PartnerUserId = m_ospSession.CurrentUser.Id,
                                TemplateCode = Enum.TryParse(testTemplate.TemplateCode, out SyleLioClassLib.Enums.NotificationTemplateEnum ivrTemplateEnumVal) ? ivrTemplateEnumVal : SyleLioClassLib.Enums.NotificationTemplateEnum.OtpDeliveryViaIvr,
                                NotificationType = NotificationTransportEnum.IVR,
                                Recipients = new List<string> { recipient },
                                Placeholders = placeholders,
                                IpAddressData = GetIpAddressData()
                            };

                            result = notificationService.SendNotification(db, ivrRequest);
                            break;

                        default:
                            result = NotificationResult.Failed($"Unsupported notification type: {_notificationType}");
                            break;

                    }
                }
                catch (Exception ex)
                {
                    // Any exception from sending becomes a failed result, so the user sees a toast
                    // instead of an error page.
                    result = NotificationResult.Failed(ex.Message);
                }

                if (result.Success)
                {
                    AddToastSuccessMessage(this.Page, GetType(), "Test " + notificationTypeName + " sent successfully to " + recipient + ".");
                }
                else
                {
                    // The failure text includes the recipient and the service error. It is
                    // JavaScript-string encoded before it goes into the toast.
                    var errorMsg = System.Web.HttpUtility.JavaScriptStringEncode("Failed to send test " + notificationTypeName + " to " + recipient + ". " + result.ErrorMessage);
                    AddToastErrorMessage(this.Page, GetType(), errorMsg);
                }
            }
        }

        /// <summary>
        /// Returns to the stored return URL. Only when that URL is empty does it choose a page from
        /// the transport.
        /// </summary>
        private void RedirectBack()
        {
            // Check if a return URL was explicitly specified (e.g., from "All Templates" tab)
            if (!string.IsNullOrEmpty(_returnUrl))
            {
                // _returnUrl starts as "clientcustomize.aspx" and is replaced only by a session or
                // ViewState value, so the switch below runs only if one of those supplies an empty
                // string.
                Response.Redirect(_returnUrl);
                return;
            }

            // Default: return to the appropriate tab for this notification type
            switch (_notificationType)
            {
                case NotificationTransportEnum.Email:
                    Response.Redirect("clientcustomize.aspx");
                    break;
                case NotificationTransportEnum.Sms:
                case NotificationTransportEnum.IVR:
                    Response.Redirect("clientcustomizesms.aspx");
                    break;
                default:
                    Response.Redirect("home.aspx");
                    break;
            }
        }

        #endregion

        #region Page Title & Form State

        /// <summary>
        /// Sets the page title, section labels and button text from system messages. It chooses the
        /// add or edit wording from whether _id is still -1.
        /// </summary>
        private void SetPageTitle()
        {
            var notificationTypeName = NotificationTemplateService.GetNotificationTypeDisplayName(_notificationType);
            var titleEditNotificationMessage = GetSystemMessage("frmTitleEditMessageNotification_aspx");
            var titleSaveNotifButtonMessage = GetSystemMessage("GEN_ButtonUpdate");

            // For a new template the header and save button use the add wording. After the first
            // successful save, _id is set, so later requests use the edit wording.
            if (_isNewTemplate)
            {
                titleEditNotificationMessage = GetSystemMessage("frmTitleAddMessageNotification_aspx");
                titleSaveNotifButtonMessage = GetSystemMessage("GEN_ButtonAdd");
            }
            lblPageHeader.Text = titleEditNotificationMessage ?? "";
            var bodyTenantLabelMessage = GetSystemMessage("GEN_LabelPartner");
            lblTenantLabel.Text = bodyTenantLabelMessage;
            lblTemplateInfoHeader.Text = GetSystemMessage("frmTitleEditMessageNotification_aspxLabelTemplateInfoHeader");
            lblTemplateCodeLabel.Text = GetSystemMessage("frmTitleEditMessageNotification_aspxLabelTemplateCode");
            lblNotificationTypeLabel.Text = GetSystemMessage("frmTitleEditMessageNotification_aspxLabelNotificationType");
            lblTemplateNameLabel.Text = GetSystemMessage("frmTitleEditMessageNotification_aspxLabelTemplateName");
            lblIsDefaultLabel.Text = GetSystemMessage("frmTitleEditMessageNotification_aspxLabelIsDefault");
            lblIsActiveLabel.Text = GetSystemMessage("frmTitleEditMessageNotification_aspxLabelIsActive");
            lblEmailSettingsHeader.Text = GetSystemMessage("frmTitleEditMessageNotification_aspxLabelEmailSettingsHeader");
            lblFromNameLabel.Text = GetSystemMessage("frmTitleClientSettingsCustomize_aspxLabelFromName");
            lblFromAddressLabel.Text = GetSystemMessage("frmTitleClientSettingsCustomize_aspxLabelFromAddress");
            lblSubjectLabel.Text = GetSystemMessage("frmTitleClientSettingsCustomize_aspxLabelSubject");
            lblContentFormatLabel.Text = GetSystemMessage("frmTitleEditMessageNotification_aspxLabelContentFormat");
            lblBodyLabel.Text = GetSystemMessage("frmTitleClientSettingsCustomize_aspxLabelBody");
            lblPlaceholdersLabel.Text = GetSystemMessage("frmTitleEditMessageNotification_aspxLabelPlaceholders");

            // Set button text from database messages
            btnSave.Text = titleSaveNotifButtonMessage;
            var titleCloseButtonMessage = GetSystemMessage("GEN_ButtonClose");
            btnCancel.Text = titleCloseButtonMessage;
            btnResetDefault.Text = GetSystemMessage("frmTitleEditMessageNotification_aspxLabelResetDefaultButton");
            btnSendTest.Text = GetSystemMessage("frmTitleEditMessageNotification_aspxLabelSendTestButton");

            btlSave.Text = titleSaveNotifButtonMessage;
            btlClose.Text = titleCloseButtonMessage;
            // The browser title combines the prefix message and the header message with " :: "
            // between them.
            Title = GetSystemMessage("frmTitlePrefix") + " :: " + titleEditNotificationMessage;
        }

        /// <summary>
        /// Disable the form when it should be read-only
        /// </summary>
        private void DisabledForm()
        {
            // Both save controls (link and button) are disabled. Close and Cancel stay enabled so
            // the user can leave the page.
            btlSave.Enabled = false;
            btlClose.Enabled = true;
            tbxTemplateName.Enabled = false;
            ddlTemplateCode.Enabled = false;
            // The tenant dropdown is also locked, although it is visible only to super admins
            // creating a template.
            ddlPartner.Enabled = false;
            chkIsDefault.Enabled = false;
            chkIsActive.Enabled = false;
            ddlContentFormat.Enabled = false;
            tbxFromName.Enabled = false;
            tbxFromAddress.Enabled = false;
            tbxSubject.Enabled = false;
            tbxBody.Enabled = false;
            ddlPlaceholders.Enabled = false;
            btnInsertPlaceholder.Enabled = false;
            btnSave.Enabled = false;
            btnCancel.Enabled = true;
            btnResetDefault.Enabled = false;
            btnPreviewHtml.Enabled = false;
            btnSendTest.Enabled = false;
        }

        #endregion

    }
}

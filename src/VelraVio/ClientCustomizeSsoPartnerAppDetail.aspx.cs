/*
 * Lets an administrator add or edit one partner's custom SAML2 service-provider app. On first load
 * the partner and app ids come from the session, and on postbacks from ViewState. An app id above
 * zero switches the page into update mode, where SetDataFields and SetControls fill the form from
 * the stored record. On save, GetControls validates the form and copies it onto the record, and
 * btnAction_Click adds or updates the record and writes an audit entry. Service-provider metadata
 * can be checked from a URL and then imported, or uploaded as a file. Either way it fills the URL
 * fields, the app name and the attribute grid, whose rows are stored on the record as a small XML
 * string.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using SyleLioClassLib;
using SyleLioClassLib.Configuration;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Saml2Util;
using SyleLioClassLib.Utility;

namespace VelraVio
{
    public partial class ClientCustomizeSsoPartnerAppDetail : spCommonPage
    {

        /// <summary>
        /// App record id for this request; -1 means no app is selected, which puts the page in add
        /// mode. It is rebuilt from the session or ViewState on every request.
        /// </summary>
        private int _id = -1;
        /// <summary>
        /// Partner that owns the app. Each request sets it from the session or ViewState, and every
        /// database lookup and audit record in this page is scoped by it.
        /// </summary>
        private int _partnerId = -1;

        /// <summary>
        /// Only positive ids count as an existing record, so both -1 and 0 mean add mode. After a
        /// successful add, btnAction_Click assigns the new id, so later posts in the same page
        /// become updates.
        /// </summary>
        public bool IsUpdate => _id > 0;

        /// <summary>
        /// On first load this resolves which partner and app to work on, stores both in ViewState
        /// and fills the form. On postbacks it restores them from ViewState instead of the session.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            // Limits the page to the admin roles before any other work is done.
            CheckSession(GetType().Name, SyleLioUserRoleUtility.GetAdminRoleList());
            SetCurrentTab(NavigationTabs.m_SSOTab, NavigationTabs.m_SSOTabAppSettings);

            // Labels, grid headers and form values are only set on the first request; postbacks
            // keep what ViewState restored so the user's edits survive.
            if (!IsPostBack)
            {
                lblpdivIdpSettings.Text = GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxdivIdpSettings");
                lblSSOIdPIssuer.Text = GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxLabelIdPIssuer");
                lblSSO_Subject_Type.Text = GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxLabelSSOSubjectType");
                lblSSO_Subject_Source.Text = GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxLabelSSOSubjectSource");
                
                lblpdivAttributeSettings.Text = GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxdivAttributeSettings");

                lblpdivSPSettings.Text = GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxdivSPSettings");
                lblSSO_SP_Issuer.Text = GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxLabelSPIsser");
                lblSSO_SP_Login_URL.Text = GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxLabelSPLoginURL");
                lblSSO_SP_Logout_URL.Text = GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxLabelSPLogoutURL");
                lblSPLogoutBinding.Text = GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxLabelSPLogoutBinding");
                lblSPLogoutReguiresSignedRequests.Text = GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxLabelSPLogoutReguiresSignedRequests");
                lblSPSignLogoutResponse.Text = GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxLabelSPSignLogoutResponse");

                lblSSO_Assertion_Consumer_Service_URL.Text = GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxLabelSPACSURL");

                lblSSO_Audience_URI.Text = GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxLabelSPAudience");

                lblSSO_Assertion_Valid_For.Text = GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxLabelAssertionLifetime");
                lblSSO_Start_Options.Text = GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxLabelAppStartOptions");

                lblAssertionTimeHours.Text = GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxLabelTimeHours");
                lblAssertionTimeMinutes.Text = GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxLabelTimeMinutes");
                lblAssertionTimeSeconds.Text = GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxLabelTimeSeconds");
                lblAssertionTimeDays.Text = GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxLabelTimeDays");
                
                // import metadata controls
                btnImportMetaData.Text = GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxbtnImportMetaData");
                btnVerifyMetaData.Text = GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxbtnVerifyMetaData");
                lblSPMetaDataUrl.Text = GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxlblEnterMetaDataUrl");

                btnUploadMetaData.Text = GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxbtnUploadMetaData");
                lnkSaml2Help.Text = GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxLinkSaml2SetupHelp");

                btnConfirmUpload.Text = GetSystemMessage("GEN_ButtonUpload");
                btnConfirm.Text = GetSystemMessage("GEN_ButtonImport");

                // A partner admin is always locked to their own session partner; only a super
                // admin may work on another partner, chosen earlier through the FilterPartnerId
                // session value.
                if (!SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser))
                {
                    _partnerId = m_ospSession.PartnerId;
                }
                else if (Session["FilterPartnerId"] != null)
                {
                    _partnerId = (int)Session["FilterPartnerId"];
                }
                else
                {
                    // A super admin with no partner selected has no valid target, so the attempt
                    // is audited and the request goes back to the home page.
                    WriteRoleViolationAudit(GetType().Name, "invalid request");
                    Response.Redirect("home.aspx");
                    return;
                }

                // With no FilterPartnerSSOAppId in the session, _id stays -1 and the page opens in
                // add mode.
                if (Session["FilterPartnerSSOAppId"] != null)
                    _id = (int)Session["FilterPartnerSSOAppId"];

                // Saved so that postbacks use the same partner and app even if the session values
                // change in another tab.
                ViewState["PartnerId"] = _partnerId;
                ViewState["Id"] = _id;

                // The grid's first three columns are the row action, the attribute name and the
                // attribute value; SerializeAttributes reads the name and value from cells 1 and
                // 2.
                GridApps.Columns[0].HeaderText = GetSystemMessage("GEN_LabelGridAction");
                GridApps.Columns[1].HeaderText = GetSystemMessage("GEN_LabelGridAttributeName");
                GridApps.Columns[2].HeaderText = GetSystemMessage("GEN_LabelGridAttributevalue");

                // Fills the form for add or update mode; it must run after _id and _partnerId are
                // set because it reads IsUpdate and queries by both ids.
                SetDataFields();
            }
            else
            {
                // GetControls turns these labels red on validation errors; resetting them on every
                // postback clears the highlight from an earlier failed save.
                lblSSO_App_Name.ForeColor = System.Drawing.Color.Black;
                lblSSO_Assertion_Consumer_Service_URL.ForeColor = System.Drawing.Color.Black;
                lblSSO_Audience_URI.ForeColor = System.Drawing.Color.Black;
                lblSSOIdPIssuer.ForeColor = System.Drawing.Color.Black;

                // Postback values come only from ViewState, which Page_Load set on first load and
                // btnAction_Click updates after an add.
                _id = (int)ViewState["Id"];
                _partnerId = (int)ViewState["PartnerId"];
            }

            // Runs on every request because the title and button text depend on IsUpdate, which
            // can change during a postback after an add.
            SetPageTitle();
        }

        /// <summary>
        /// Shows a success toast, or a warning toast with an extra note appended when the saved app
        /// has no assertion consumer service URL. For example, an add with a blank ACS field shows
        /// the add-succeeded text followed by the no-ACS message as a warning.
        /// </summary>
        protected void SetToastMessage(string message, bool acsMissing)
        {
            var toast_msg = message;
            // The caller passes whether the trimmed ACS URL is empty, so a URL made of spaces also
            // counts as missing.
            if (acsMissing)
            {
                toast_msg += this.GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxMsgErrorNoACS");
                this.AddToastWarningMessage(this.Page, this.GetType(), toast_msg);
            }
            else
            {
                this.AddToastSuccessMessage(this.Page, this.GetType(), toast_msg);
            }
        }

        /// <summary>
        /// Saves the form. In add mode it creates a record for the current partner; in update mode
        /// it reloads the stored record by id and partner id, lets GetControls overwrite its
        /// fields, then adds or updates it and writes an audit record. The connection is closed in
        /// the finally block on every path, including early returns.
        /// </summary>
        protected void btnAction_Click(object sender, EventArgs e)
        {
            Connection conn = new Connection();
            InterfacePartnerSsoApps pssoapps = new InterfacePartnerSsoApps();
            TablePartnerSSOApps ppssoapp = new TablePartnerSSOApps();

            try
            {
                // When Connect fails, the connection's last error is shown and nothing is read or
                // written.
                if (conn.Connect())
                {
                    conn.OpenConnection();

                    // A new record only needs its owner set here; GetControls fills in every other
                    // field, and sets the app type for new records.
                    if (!IsUpdate)
                    {
                        ppssoapp.PartnerId = _partnerId;
                    }
                    else
                    {
                        // The lookup uses both the app id and the partner id. A null result, such
                        // as a record that was deleted after the page loaded, is reported below
                        // instead of being saved.
                        ppssoapp = pssoapps.GetPartnerSsoAppByIdByPartnerId(conn, _id, _partnerId);
                    }

                    // Only the update branch can produce null here, because the add branch always
                    // holds a freshly created record.
                    if (ppssoapp == null)
                    {
                        DisplayFormErrorMsg(GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxMsgErrorNoRecordToUpdate"), System.Drawing.Color.Red, phErrorMsgBoxLocal);
                        SetPageTitle();
                        return;
                    }

                    // GetControls has already shown its own error messages when it returns false,
                    // so the method just stops without saving.
                    if (!GetControls(conn, ppssoapp)) return;

                    bool ok;

                    // The audit operation is set to Update before the branch and is passed
                    // unchanged on both the add and the update path.
                    AuditObjectAction operation = AuditObjectAction.Update;
                    if (!IsUpdate)
                    {
                        // On success the method returns inside this block, so the shared success
                        // handling below runs only for updates; a failed add falls through to the
                        // shared failure branch.
                        ok = pssoapps.AddPartnerSsoCustomApp(conn, ppssoapp);
                        if (ok)
                        {
                            // The app is still saved when the ACS URL is empty; the user only gets
                            // a warning.
                            this.SetToastMessage(this.GetSystemMessage("SsoAddSaml2AppSucceeded"),
                               ppssoapp.SSOAssertionConsumerServiceURL.Trim().IsNullOrEmpty());
                            this.WriteModifiedObjectAuditRecord(
                                conn,
                                _partnerId,
                                AuditResultCode.Success,
                                AuditSeverity.Information,
                                AuditObjectType.Sso,
                                operation,
                                $"SAML2 App {ppssoapp.SSOAppName}",
                                String.Empty);

                            // The record's Id is read after the add call. Storing it in ViewState
                            // makes the next postback an update of this record instead of another
                            // add.
                            _id = ppssoapp.Id;
                            ViewState["Id"] = _id;
                            SetPageTitle();
                            // Reloads the form in update mode, so the header shows the app name
                            // and the stored values are displayed.
                            SetDataFields();
                            return;
                        }
                    }
                    else
                    {
                        ok = pssoapps.UpdatePartnerSsoApp(conn, ppssoapp);
                    }

                    // This point is reached on success only after an update, and on failure after
                    // either an add or an update.
                    if (ok)
                    {
                        this.SetToastMessage(this.GetSystemMessage("SsoUpdateSaml2AppSucceeded"),
                            ppssoapp.SSOAssertionConsumerServiceURL.Trim().IsNullOrEmpty());
                        this.WriteModifiedObjectAuditRecord(
                            conn,
                            _partnerId,
                            AuditResultCode.Success,
                            AuditSeverity.Information,
                            AuditObjectType.Sso,
                            operation,
                            $"SAML2 App {ppssoapp.SSOAppName}",
                            String.Empty);
                        return;
                    }
                    else
                    {
                        // The interface's last error goes into the form, while the toast shows a
                        // generic add-failed or update-failed text; the audit record keeps the
                        // detailed error at Critical severity.
                        DisplayFormErrorMsg(pssoapps.GetLastError(), System.Drawing.Color.Red);
                        AddToastErrorMessage(Page, GetType(),
                            !IsUpdate 
                                ? GetSystemMessage("SsoAddSaml2AppFailed") 
                                : GetSystemMessage("SsoUpdateSaml2AppFailed"));
                        this.WriteModifiedObjectAuditRecord(
                            conn,
                            _partnerId,
                            AuditResultCode.DatabaseError,
                            AuditSeverity.Critical,
                            AuditObjectType.Sso,
                            operation,
                            $"SAML2 App {ppssoapp.SSOAppName}",
                            pssoapps.GetLastError());
                    }
                }
                else
                {
                    // A failed connection is reported on the form and in a toast but is not
                    // audited, because there is no open connection to write the audit record with.
                    DisplayFormErrorMsg(conn.GetLastError(), System.Drawing.Color.Red);
                    AddToastErrorMessage(Page, GetType(), GetSystemMessage("SsoUpdateFailed"));
                }
            }
            catch (Exception ex)
            {
                // Any exception, from the database or from reading the form, is shown on the page
                // instead of being rethrown.
                DisplayFormErrorMsg(ex.Message, System.Drawing.Color.Red);
                AddToastErrorMessage(Page, GetType(), GetSystemMessage("SsoUpdateFailed"));
            }
            finally
            {
                // Runs on every path, including the early returns inside the try block.
                conn.CloseConnection();
            }
            // Restores the title and button text after the failure paths; success paths return
            // earlier and have already set them where needed.
            SetPageTitle();
        }

        /// <summary>
        /// Returns true when the name is already taken. It checks this partner's own apps first and
        /// then the stock app list, so a custom app cannot reuse a stock app's name. An empty name
        /// is passed through to both lookups as given.
        /// </summary>
        protected bool CheckSsoAppName(Connection conn, int partnerId, string appName)
        {
            InterfacePartnerSsoApps pssoapp = new InterfacePartnerSsoApps();
            InterfaceSsoApps ssoapp = new InterfaceSsoApps();
            // Matches apps owned by this partner only; a name used by another partner's custom app
            // is not found by this lookup.
            if (pssoapp.GetPartnerSsoAppByPartnerIdByAppName(conn, partnerId, appName) != null)
            {
                return true;
            }
            if (ssoapp.GetSsoAppByAppName(conn, appName) != null)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Passing false stops Redirect from ending the response at once, so the rest of the page
        /// cycle still runs.
        /// </summary>
        protected void btnAction_Close(object sender, EventArgs e)
        {
            Response.Redirect("clientcustomizesso.aspx", false);
        }

        /// <summary>
        /// Handles grid row commands. Only the Configure command is acted on: the row's id is
        /// stored for the app configuration page and the browser is sent there.
        /// </summary>
        protected void scriptEvent_Command(object sender, CommandEventArgs e)
        {
            // The id is converted before the command name is checked, so a row command with any
            // other name still goes through this conversion.
            int id = e.CommandArgument.ToString().ConvertIdToInt32();
            if (e.CommandName.Equals("Configure", StringComparison.OrdinalIgnoreCase))
            {
                // Session.Add overwrites an existing FilterSSOAppId value, so the latest selection
                // wins.
                Session.Add("FilterSSOAppId", id);
                // Passing true ends the response here, so nothing after the redirect runs for this
                // request.
                Response.Redirect("clientcustomizessoapp.aspx", true);
            }
        }

        /// <summary>
        /// Rebinds the attribute grid from the XML that SerializeAttributes produces. A null or
        /// empty string leaves the grid as it is, and malformed XML is reported on the form instead
        /// of being thrown.
        /// </summary>
        private void BuildSsoAppGrid(string attrlist)
        {
            if (attrlist.IsNullOrEmpty()) return;
            try
            {
                DataSet attributes = new DataSet();
                // ReadXml turns each repeated Attribute element into a row of one table, with its
                // name and value children as columns.
                attributes.ReadXml(new StringReader(attrlist));
                // Only the first table is bound. XML without any Attribute element yields no
                // table, which throws here and is reported by the catch below.
                GridApps.DataSource = attributes.Tables[0];
                GridApps.DataBind();
            }
            catch (Exception ex)
            {
                DisplayFormErrorMsg(ex.Message, System.Drawing.Color.Red);
            }
        }

        /// <summary>
        /// Turns the grid rows into an Attributes XML document with one Attribute element holding a
        /// name and a value per row. Returns null when the grid has no rows at all, which clears
        /// the stored list when GetControls saves it.
        /// </summary>
        private string SerializeAttributes(EO.Web.Grid grid)
        {
            // The null start value is returned as is when there are no items, so callers see null
            // rather than an empty document.
            string ret = null;
            EO.Web.GridItemCollection items = grid.Items;
            if (items.Count > 0)
            {
                ret = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Attributes>";
                for (int i = 0; i < items.Count; i++)
                {
                    // Rows with an empty name are skipped, so clearing a row's name removes that
                    // attribute on save. If every row is empty, the result is an Attributes
                    // element with no children.
                    if (!string.IsNullOrEmpty((string)items[i].Cells[1].Value))
                    {
                        ret += "<Attribute>";
                        ret += "<name>";
                        // Encoding keeps characters such as less-than and ampersand in user text
                        // from breaking the XML; ReadXml decodes them when the grid is rebuilt.
                        ret += HttpUtility.HtmlEncode((string)items[i].Cells[1].Value);
                        ret += "</name>";
                        ret += "<value>";
                        ret += HttpUtility.HtmlEncode((string)items[i].Cells[2].Value);
                        ret += "</value>";
                        ret += "</Attribute>";
                    }
                }
                // The root is closed only inside the count check, matching the opening tag written
                // above.
                ret += "</Attributes>";
            }
            return ret;
        }

        /// <summary>
        /// Builds the same XML shape from imported metadata attributes. Each name keeps the
        /// metadata's name, and each value is the local field that GetSaml2Attribute maps it to, or
        /// an empty string when there is no match. An empty list returns null, so BuildSsoAppGrid
        /// leaves the grid unchanged.
        /// </summary>
        private string SerializeAttributes(IList<Saml2SPMetaDataAttribute> attrs)
        {
            string ret = null;
            // Unlike the grid version, this one has no filter on empty names, so every metadata
            // attribute becomes a row.
            if (attrs.Count > 0)
            {
                ret = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Attributes>";
                for (int i = 0; i < attrs.Count; i++)
                {
                    ret += "<Attribute>";
                    ret += "<name>";
                    ret += HttpUtility.HtmlEncode(attrs[i].Name);
                    ret += "</name>";
                    ret += "<value>";
                    // For example, an attribute named Email becomes a row with name Email and
                    // value _emailaddress.
                    ret += HttpUtility.HtmlEncode(GetSaml2Attribute(attrs[i].Name));
                    ret += "</value>";
                    ret += "</Attribute>";
                }
                ret += "</Attributes>";
            }
            return ret;
        }

        /// <summary>
        /// Validates the form and, if it passes, copies every field onto the given record. All
        /// errors are gathered before anything is reported, so the user sees each problem at once.
        /// Returns false after showing them, or after showing an exception, and true once the
        /// record is filled.
        /// </summary>
        private bool GetControls(Connection conn, TablePartnerSSOApps partnerSsoApps)
        {
            ArrayList l = new ArrayList();
            try
            {
                bool readError = false;
                // The IdP issuer is required. In add mode SetControls prefills it from the
                // partner, so it is empty only when the user cleared it.
                if (tbxSSOIdPIssuer.Text.Trim().IsNullOrEmpty())
                {
                    l.Add(GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxMsgErrorNoIdpIssuer"));
                    lblSSOIdPIssuer.ForeColor = System.Drawing.Color.Red;
                    readError = true;
                }
                if (tbxSSO_App_Name.Text.Trim().IsNullOrEmpty())
                {
                    l.Add(GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxMsgErrorNoAppName"));
                    lblSSO_App_Name.ForeColor = System.Drawing.Color.Red;
                    readError = true;
                }
                else if (tbxSSO_App_Name.Text.StartsWith("-") || tbxSSO_App_Name.Text.StartsWith("+"))
                {
                    // Names starting with a minus or plus sign are rejected with the
                    // start-character message.
                    lblSSO_App_Name.ForeColor = System.Drawing.Color.Red;
                    l.Add(GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxMsgInvalidUsernameStartCharacters"));
                    readError = true;
                }
                // The uniqueness check is skipped when an update keeps the stored name, since the
                // record would otherwise match itself. The comparison is exact, so a change in
                // letter case alone still triggers the check.
                if (!IsUpdate || (IsUpdate && !tbxSSO_App_Name.Text.Equals(partnerSsoApps.SSOAppName)))
                {
                    // This runs even when the name already failed the checks above, so an empty
                    // name can add a second message.
                    if (CheckSsoAppName(conn, _partnerId, tbxSSO_App_Name.Text))
                    {
                        l.Add(GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxMsgErrorAppNameAlreadyInUse"));
                        lblSSO_App_Name.ForeColor = System.Drawing.Color.Red;
                        readError = true;
                    }
                }
                // New custom apps always get app type 0; updates keep the stored type.
                if (!IsUpdate)
                {
                    partnerSsoApps.SSOAppType = (short)0;
                }
                // Only the first message goes into the toast; the whole list is shown on the form.
                if (readError)
                {
                    // The generic failure text is a fallback for an empty list, although each
                    // check that sets readError also adds a message.
                    string message = l.Count > 0 ? (string)l[0] : GetSystemMessage("SsoUpdateFailed");
                    AddToastErrorMessage(Page, GetType(), message);
                    DisplayFormErrorMsg(l, System.Drawing.Color.Red, phErrorMsgBoxLocal);
                    return false;
                }
                {
                    // The record is only changed after validation passes, so a rejected save
                    // leaves the record object untouched.
                    partnerSsoApps.SSOAppName = tbxSSO_App_Name.Text;
                    partnerSsoApps.SSOSPLoginURL = tbxSSO_SP_Login_URL.Text;
                    partnerSsoApps.SSOSPLogoutURL = tbxSSO_SP_Logout_URL.Text;
                    // Stored as days:hours:minutes:0, four parts with the seconds always zero. For
                    // example, 1 day, 2 hours and 30 minutes are saved as "1:2:30:0", which the
                    // four-part case in SetControls reads back.
                    partnerSsoApps.SSOAssertionTimeSpanHHMMSS = ddl_Time_Span_DD.SelectedValue + ":" + ddl_Time_Span_HH.SelectedValue + ":" + ddl_Time_Span_MM.SelectedValue + ":0";
                    partnerSsoApps.SSOAssertionConsumerServiceURL = tbxlSSO_Assertion_Consumer_Service_URL.Text;
                    partnerSsoApps.SSOAudienceURI = tbxSSO_Audience_URI.Text;
                    partnerSsoApps.SSOIdPIssuer = tbxSSOIdPIssuer.Text;
                    partnerSsoApps.SSOSPIssuer = tbxSSO_SP_Issuer.Text;
                    // ToInt16 converts the dropdown's selected value string into the numeric code
                    // stored on the record.
                    partnerSsoApps.SSOSubjectType = ddlSSO_Subject_Type.SelectedValue.ToInt16();
                    partnerSsoApps.SSOSubjectSource = ddlSSO_Subject_Source.SelectedValue.ToInt16();
                    partnerSsoApps.SSOSignLogoutResponses = chkSPSignLogoutResponse.Checked;
                    partnerSsoApps.SSORequireSignedLogoutRequests = chkSPLogoutReguiresSignedRequests.Checked;
                    partnerSsoApps.SSOSPLogoutBinding = ddlblSSO_Logout_Binding.SelectedValue;
                    partnerSsoApps.SSOAllowableInitiation = ddlblSSO_Start_Options.SelectedValue.ToInt16();
                    partnerSsoApps.SSOSubjectSource = ddlSSO_Subject_Source.SelectedValue.ToInt16();
                    partnerSsoApps.SSOAttributeListValuePairs = null;
                    // The stored attribute list is replaced entirely by what the grid holds now,
                    // and becomes null when the grid has no rows.
                    partnerSsoApps.SSOAttributeListValuePairs = SerializeAttributes(GridApps);
                }
            }
            catch (Exception ex)
            {
                // Exceptions while reading the form, such as a failed dropdown conversion or
                // database name check, are shown and reported as a failed save.
                DisplayFormErrorMsg(ex.Message, System.Drawing.Color.Red);
                AddToastErrorMessage(Page, GetType(), GetSystemMessage("SsoUpdateFailed"));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Fills the form from a stored record, or with defaults in add mode or when the record is
        /// null. The defaults are: sign logout responses on, signed logout requests off, the
        /// HTTP-POST logout binding, subject type and source 0, and a 20-minute assertion lifetime.
        /// The conn argument is passed on to GetAppSetupInfo; in add mode it is null and not used.
        /// </summary>
        private void SetControls(Connection conn, TablePartnerSSOApps partnerSsoApps)
        {
            // The checkboxes start at their defaults, so a stored record with null flags keeps
            // these values.
            chkSPSignLogoutResponse.Checked = true;
            chkSPLogoutReguiresSignedRequests.Checked = false;
            // The SAML 2.0 HTTP-POST binding URN, used both to preselect the logout binding and to
            // fill a missing binding on the record.
            string binding = "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST";
            // SetDataFields calls this with a null record in add mode, and in update mode only
            // with a non-null one.
            if (!IsUpdate || partnerSsoApps == null)
            {
                ddlSSO_Subject_Type.PopulateSsoSubjectType("0");
                ddlSSO_Subject_Source.PopulateSsoSubjectSource("0");
                ddlblSSO_Logout_Binding.PopulateSsoSloBinding(binding);
                ddl_Time_Span_MM.PopulateMinutesTimeSpan(20);
                ddl_Time_Span_SS.PopulateMinutesTimeSpan(0);
                ddl_Time_Span_HH.PopulateHoursTimeSpan(0, true);
                ddl_Time_Span_DD.PopulateDaysTimeSpan(0);
                ddlblSSO_Start_Options.PopulateSsoAppStartOptions(SSOAppsStartOptionsEnum.ProviderInitiated.ToString("D"));

                chkSPSignLogoutResponse.Checked = true;
                chkSPLogoutReguiresSignedRequests.Checked = false;
            }
            else
            {
                // Each dropdown is populated with the stored value passed in as its preselected
                // entry.
                ddlSSO_Subject_Type.PopulateSsoSubjectType(partnerSsoApps.SSOSubjectType.ToString());
                ddlSSO_Subject_Source.PopulateSsoSubjectSource(partnerSsoApps.SSOSubjectSource.ToString());

                ddlblSSO_Logout_Binding.PopulateSsoSloBinding(partnerSsoApps.SSOSPLogoutBinding);

                // Nullable flags only override the defaults when a value is stored.
                if (partnerSsoApps.SSOSignLogoutResponses != null)
                    chkSPSignLogoutResponse.Checked = partnerSsoApps.SSOSignLogoutResponses.Value;

                if (partnerSsoApps.SSORequireSignedLogoutRequests != null)
                    chkSPLogoutReguiresSignedRequests.Checked = partnerSsoApps.SSORequireSignedLogoutRequests.Value;

                // Only the record object receives the default binding; the dropdown was already
                // populated from the stored value above.
                if (partnerSsoApps.SSOSPLogoutBinding == null)
                    partnerSsoApps.SSOSPLogoutBinding = binding;

                // Start values used when the stored lifetime is empty or has neither three nor
                // four parts: 0 days, 0 hours, 20 minutes, 0 seconds.
                int dd, hh, mm, ss;
                dd = hh = ss = 0;
                mm = 20;

                try
                {
                    if (!partnerSsoApps.SSOAssertionTimeSpanHHMMSS.IsNullOrEmpty())
                    {
                        // Accepts hh:mm:ss and dd:hh:mm:ss. For example, "0:1:15:0" gives 0 days,
                        // 1 hour and 15 minutes; any other part count keeps the defaults.
                        string[] timeSpanParts = partnerSsoApps.SSOAssertionTimeSpanHHMMSS.Split(':');
                        switch (timeSpanParts.Length)
                        {
                            case 3:
                                {
                                    hh = timeSpanParts[0].ToInt32();
                                    mm = timeSpanParts[1].ToInt32();
                                    ss = timeSpanParts[2].ToInt32();
                                }
                                break;
                            // The four-part form is the one GetControls writes.
                            case 4:
                                {
                                    dd = timeSpanParts[0].ToInt32();
                                    hh = timeSpanParts[1].ToInt32();
                                    mm = timeSpanParts[2].ToInt32();
                                    ss = timeSpanParts[3].ToInt32();
                                }
                                break;
                        }
                    }
                }
                catch
                {
                }

                // If parsing throws, the empty catch above keeps the values assigned before the
                // failing part, and the rest keep their defaults.
                ddl_Time_Span_MM.PopulateMinutesTimeSpan(mm);
                ddl_Time_Span_SS.PopulateMinutesTimeSpan(ss);
                ddl_Time_Span_HH.PopulateHoursTimeSpan(hh, true);
                ddl_Time_Span_DD.PopulateDaysTimeSpan(dd);
                ddlblSSO_Start_Options.PopulateSsoAppStartOptions(partnerSsoApps.SSOAllowableInitiation.ToString());
            }

            // In add mode the name box is editable, and the IdP issuer is prefilled from the
            // partner; the text fields are not loaded from any record.
            if (!IsUpdate)
            {
                tbxSSO_App_Name.Enabled = true;
                // Overwrites any issuer text in the box on every call in add mode.
                tbxSSOIdPIssuer.Text = Helper.GetIdpIssuerName(_partnerId);
                return;
            }

            // An update with no record keeps the defaults set above and loads nothing else.
            if (partnerSsoApps == null)
                return;

            tbxSSO_App_Name.Text = partnerSsoApps.SSOAppName;
            // The name box is switched on here only for records with a StockAppId of -1; otherwise
            // its state is left as it is.
            if (partnerSsoApps.StockAppId == -1)
            {
                tbxSSO_App_Name.Enabled = true;
            }
            // Each text box is only overwritten when the stored value is non-empty, so an empty
            // field on the record leaves the box's current text in place.
            if (!partnerSsoApps.SSOSPLoginURL.IsNullOrEmpty())
            {
                tbxSSO_SP_Login_URL.Text = partnerSsoApps.SSOSPLoginURL;
            }
            if (!partnerSsoApps.SSOAssertionConsumerServiceURL.IsNullOrEmpty())
            {
                tbxlSSO_Assertion_Consumer_Service_URL.Text = partnerSsoApps.SSOAssertionConsumerServiceURL;
            }
            if (!partnerSsoApps.SSOAudienceURI.IsNullOrEmpty())
            {
                tbxSSO_Audience_URI.Text = partnerSsoApps.SSOAudienceURI;
            }
            if (!partnerSsoApps.SSOSPLogoutURL.IsNullOrEmpty())
            {
                tbxSSO_SP_Logout_URL.Text = partnerSsoApps.SSOSPLogoutURL;
            }
            if (!partnerSsoApps.SSOIdPIssuer.IsNullOrEmpty())
            {
                tbxSSOIdPIssuer.Text = partnerSsoApps.SSOIdPIssuer;
            }
            if (!partnerSsoApps.SSOSPIssuer.IsNullOrEmpty())
            {
                tbxSSO_SP_Issuer.Text = partnerSsoApps.SSOSPIssuer;
            }
            // Looks up the linked app's issuer to set up the SAML2 help link.
            GetAppSetupInfo(conn, partnerSsoApps.SSOAppId);
            // The grid is only rebuilt when the record has attributes; BuildSsoAppGrid would
            // return early on an empty value anyway.
            if (!partnerSsoApps.SSOAttributeListValuePairs.IsNullOrEmpty())
            {
                BuildSsoAppGrid(partnerSsoApps.SSOAttributeListValuePairs);
            }
        }

        /// <summary>
        /// Shows the SAML2 help link pointing at the issuer of the given app, unless the server is
        /// configured to prohibit external networks. It connects again on the given connection, and
        /// any failure is swallowed, leaving the link's state from the page markup.
        /// </summary>
        protected void GetAppSetupInfo(Connection conn, int ssoAppId)
        {
            InterfaceSsoApps ssoapps = new InterfaceSsoApps();
            TableSSOApps ssoapp = new TableSSOApps();
            try
            {
                if (conn.Connect())
                {
                    conn.OpenConnection();
                    // In add mode no lookup happens and the fresh empty TableSSOApps is checked
                    // instead.
                    if (IsUpdate)
                    {
                        ssoapp = ssoapps.GetSsoApps(conn, ssoAppId);
                    }
                    // A lookup that finds nothing, or an app without an issuer, leaves the link
                    // untouched.
                    if (ssoapp != null && !ssoapp.SSOIdPIssuer.IsNullOrEmpty())
                    {
                        // The config flag defaults to false, so the link is enabled unless
                        // Server.ExternalNetworksProhibited is set to true.
                        lnkSaml2Help.Enabled =
                            !SyleLioConfiguration.GetConfigParameterBool("Server.ExternalNetworksProhibited", false);
                        if (lnkSaml2Help.Enabled)
                        {
                            lnkSaml2Help.NavigateUrl = ssoapp.SSOIdPIssuer;
                            // check to see if the link is active and then make it visible
                            WebUtil.GetUrlPage(ssoapp.SSOIdPIssuer);
                            // The page fetch above runs first and its result is not used; if it
                            // throws, the catch below skips this line and the link is not made
                            // visible.
                            lnkSaml2Help.Visible = true;
                        }
                    }
                }
            }
            catch
            {
                // nothing to do
            }
        }

        /// <summary>
        /// Sets up the page header, button text and form fields for the current mode. In update
        /// mode it loads the record for _id and _partnerId and passes it to SetControls; if the
        /// record cannot be found, the error shown includes both ids.
        /// </summary>
        private void SetDataFields()
        {
            // Add mode needs no database access, so SetControls gets a null connection and a null
            // record.
            if (!IsUpdate)
            {
                SetControls(null, null);
                lblPageHeader.Text = GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOAppAdd_aspx");
                // Set after SetControls so that SetAppName can later tell this default text apart
                // from a name the user typed.
                tbxSSO_App_Name.Text = GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxLabelDefaultCustomAppName");
                btnAction.Text = GetSystemMessage("GEN_ButtonAdd");
                btlSave.Text = GetSystemMessage("GEN_ButtonAdd");
                btlClose.Text = GetSystemMessage("GEN_ButtonClose");
            }
            else
            {
                // The generic update header is set first, and replaced by a header with the app
                // name once the record loads.
                lblPageHeader.Text = GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOAppUpdate_aspx");
                btnAction.Text = GetSystemMessage("GEN_ButtonUpdate");
                btlSave.Text = GetSystemMessage("GEN_ButtonUpdate");

                Connection conn = new Connection();
                InterfacePartnerSsoApps pssoapps = new InterfacePartnerSsoApps();

                try
                {
                    if (conn.Connect())
                    {
                        conn.OpenConnection();

                        // The connection opened here is also used by SetControls and
                        // GetAppSetupInfo, and it is closed in the finally block.
                        TablePartnerSSOApps ppssoapp = pssoapps.GetPartnerSsoAppByIdByPartnerId(conn, _id, _partnerId);

                        if (ppssoapp != null)
                        {
                            // The %1 placeholder in the message is replaced by the app name.
                            lblPageHeader.Text = GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspx").Replace("%1", ppssoapp.SSOAppName);
                            SetControls(conn, ppssoapp);
                            // Writes back the Id read from the record, which was found by this
                            // same id.
                            ViewState["Id"] = ppssoapp.Id;
                        }
                        else
                        {
                            // The message ends with the app id and the partner id, separated by
                            // dashes, to show which lookup failed.
                            DisplayFormErrorMsg(GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxMsgErrorNoRecordToUpdate") + "-" + _id.ToString() + "-" + _partnerId.ToString(), System.Drawing.Color.Red, phErrorMsgBoxLocal);
                        }
                    }
                    else
                    {
                        DisplayFormErrorMsg(conn.GetLastError(), System.Drawing.Color.Red, phErrorMsgBoxLocal);
                    }
                }
                catch (Exception ex)
                {
                    DisplayFormErrorMsg(ex.Message, System.Drawing.Color.Red, phErrorMsgBoxLocal);
                }
                finally
                {
                    conn.CloseConnection();
                }
            }
        }

        /// <summary>
        /// Sets the window title and the add or update button text from IsUpdate; btnAction_Click
        /// and Page_Load call it again after the mode may have changed.
        /// </summary>
        private void SetPageTitle()
        {
            if (!IsUpdate)
            {
                Title = GetSystemMessage("frmTitlePrefix") + " :: " + GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOAppAdd_aspx");
                btlSave.Text = GetSystemMessage("GEN_ButtonAdd");
                btnAction.Text = GetSystemMessage("GEN_ButtonAdd");
            }
            else
            {
                Title = GetSystemMessage("frmTitlePrefix") + " :: " + GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOAppUpdate_aspx");
                btlSave.Text = GetSystemMessage("GEN_ButtonUpdate");
                btnAction.Text = GetSystemMessage("GEN_ButtonUpdate");
            }

            // The close button text is set the same way in both modes.
            btnClose.Text = GetSystemMessage("GEN_ButtonClose");
        }

        /// <summary>
        /// Applies the metadata that btnVerifyMetaData_Click cached in the session to the form. It
        /// does nothing when no verified metadata is cached, for example when verification failed
        /// or was never run.
        /// </summary>
        protected void btnConfirm_Click(object sender, EventArgs e)
        {
            try
            {
                // btnVerifyMetaData_Click clears this entry before each check, so only a
                // successful verification leaves metadata here.
                if (Session["frmTitleClientSettingsCustomizePartnerSSOApp_meta"] == null)
                    return;

                // The cached object stays in the session after it is applied.
                Saml2SPMetaData metaData = (Saml2SPMetaData)Session["frmTitleClientSettingsCustomizePartnerSSOApp_meta"];

                // update urls
                tbxlSSO_Assertion_Consumer_Service_URL.Text = metaData.AssertionConsumingService;
                // The metadata entity ID is used both as the SP login URL and as the SP issuer.
                tbxSSO_SP_Login_URL.Text = metaData.EntityID;
                tbxSSO_SP_Issuer.Text = metaData.EntityID;
                // A missing audience clears the audience box instead of keeping its old value.
                tbxSSO_Audience_URI.Text = metaData.Audience ?? "";
                if (!metaData.SingleLogoutServiceURL.IsNullOrEmpty())
                {
                    tbxSSO_SP_Logout_URL.Text = metaData.SingleLogoutServiceURL;
                }
                if (!metaData.SingleLogoutServiceBinding.IsNullOrEmpty())
                {
                    ddlblSSO_Logout_Binding.PopulateSsoSloBinding(metaData.SingleLogoutServiceBinding);
                }
                // The metadata's AuthnRequestsSigned flag sets the option for requiring signed
                // logout requests.
                chkSPLogoutReguiresSignedRequests.Checked = (metaData.AuthnRequestsSigned);

                // The service name only replaces the current app name if SetAppName's rules allow
                // it.
                SetAppName(metaData.ServiceName, chkUseMetaDataUrlAppName.Checked);

                // Maps each metadata attribute to a local field and shows the result in the grid;
                // with no attributes the existing grid rows stay.
                BuildSsoAppGrid(SerializeAttributes(metaData.Attributes));
                this.AddToastSuccessMessage(this.Page, this.GetType(), GetSystemMessage("SsoImportSucceeded"));

            }
            catch (Exception ex)
            {
                DisplayFormErrorMsg(ex.Message, System.Drawing.Color.Red, phErrorMsgBoxLocal);
                AddToastErrorMessage(Page, GetType(), GetSystemMessage("SsoUpdateFailed"));
            }
        }

        /// <summary>
        /// Fetches the metadata from the entered URL and parses it. On success the result is cached
        /// in the session for btnConfirm_Click, the import button is enabled and the check icon is
        /// shown. On failure an error toast is shown and nothing is cached.
        /// </summary>
        protected void btnVerifyMetaData_Click(object sender, EventArgs e)
        {
            // Clearing first means a failed or empty check can never leave older metadata behind
            // for the import step to apply.
            Session["frmTitleClientSettingsCustomizePartnerSSOApp_meta"] = null;
            // Keeps the import dialog open across this postback so the user sees the result.
            dlgImportSPMeta.InitialState = EO.Web.DialogState.Visible;
            imgVerifyIcon.Visible = false;
            // With an empty URL the method stops after clearing the cache and hiding the icon.
            if (string.IsNullOrEmpty(tbxSPMetaDataUrl.Text))
                return;

            try
            {
                // Both the download and the parsing happen inside the try block, so a network or
                // parse error ends in the catch below.
                var metaData = Helper.GetStructuredServiceProviderMetadata(WebUtil.GetUrlPage(tbxSPMetaDataUrl.Text));
                Session["frmTitleClientSettingsCustomizePartnerSSOApp_meta"] = metaData;

                // enable the import button
                btnConfirm.Enabled = true;
                // The icon is shown only after parsing succeeded and the metadata was cached.
                imgVerifyIcon.Visible = true;
            }
            catch (Exception vm_ex)
            {
                // The %1 placeholder is replaced with the exception message.
                string message =
                    GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxMsgErrorImportingMetaData");
                message = message.Replace("%1", vm_ex.Message);
                // The text is JavaScript-string encoded before it goes into the toast.
                AddToastErrorMessage(this.Page, this.GetType(), HttpUtility.JavaScriptStringEncode(message));
            }

        }

        /// <summary>
        /// Opens the URL import dialog with the import button off until a verification succeeds.
        /// </summary>
        protected void btnImportMetaData_Click(object sender, EventArgs e)
        {
            dlgImportSPMeta.InitialState = EO.Web.DialogState.Visible;
            // disable the upload button
            btnConfirm.Enabled = false;
        }

        /// <summary>
        /// Maps a metadata attribute name to a local field code, or returns an empty string when
        /// nothing matches. The claim URIs are compared exactly, including letter case and scheme.
        /// The short names are compared in lower case, so Email and EMAIL both map to
        /// _emailaddress. The branches are tried in order and the first match wins.
        /// </summary>
        protected string GetSaml2Attribute(string attrValue)
        {
            string result = "";
            // A null attrValue throws here; callers pass metadata attribute names.
            if (attrValue.Equals("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress") || attrValue.Equals("https://schemas.xmlsoap.org/ws/2005/05/identity/claims/upn") || attrValue.ToLower().Equals("email") || attrValue.ToLower().Equals("email address") || attrValue.ToLower().Equals("emailaddress"))
            {
                result = "_emailaddress";
            }
            else if (attrValue.Equals("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/givenname") || attrValue.ToLower().Equals("givename") || attrValue.ToLower().Equals("given name"))
            {
                result = "_gn";
            }
            else if (attrValue.Equals("https://schemas.xmlsoap.org/ws/2005/05/identity/claims/surname") || attrValue.ToLower().Equals("sur name"))
            {
                result = "_gn";
            }
            else if (attrValue.Equals("https://schemas.microsoft.com/ws/2008/06/identity/claims/windowsaccountname") || attrValue.ToLower().Equals("samaccountname") || attrValue.ToLower().Equals("samaccount"))
            {
                result = "_username";
            }
            else if (attrValue.Equals("https://schemas.xmlsoap.org/ws/2005/05/identity/claims/mobilephone") || attrValue.ToLower().Equals("mobile phone") || attrValue.ToLower().Equals("mobile phone") || attrValue.ToLower().Equals("phone"))
            {
                result = "_phone";
            }
            // Unknown names give an empty string, which becomes an empty value element in the
            // serialized XML.
            return result;
        }

        /// <summary>
        /// Opens the file upload dialog and switches off both the URL import and the verify buttons
        /// while a file is used.
        /// </summary>
        protected void btnUploadMetaData_Click(object sender, EventArgs e)
        {
            dlgUpdateSPMeta.InitialState = EO.Web.DialogState.Visible;
            // disable the upload button
            btnConfirm.Enabled = false;
            // disable verify button
            btnVerifyMetaData.Enabled = false;
        }

        /// <summary>
        /// Reads an uploaded metadata file, parses it and applies it to the form at once, with no
        /// session caching. It uses the same field mapping as btnConfirm_Click but takes the
        /// app-name choice from the upload dialog's checkbox.
        /// </summary>
        protected void btnConfirmUpload_Click(object sender, EventArgs e)
        {
            try
            {
                // A missing or empty file is rejected before its name or content is read.
                if (FileUpload1.PostedFile == null || FileUpload1.FileContent.Length == 0)
                {
                    DisplayFormErrorMsg(GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxMsgNoFileSpecified_aspx"), System.Drawing.Color.Red, phErrorMsgBoxLocal);
                    AddToastErrorMessage(Page, GetType(), GetSystemMessage("SsoUploadFailed"));
                    return;
                }
                // Only checks that the lowercased file name contains ".xml" somewhere; the content
                // itself is checked by the parser below.
                if (FileUpload1.FileName.ToLower().IndexOf(".xml", StringComparison.Ordinal) < 0)
                {
                    DisplayFormErrorMsg(GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxMsgValidXmlFile"), System.Drawing.Color.Red, phErrorMsgBoxLocal);
                    AddToastErrorMessage(Page, GetType(), GetSystemMessage("SsoUploadFailed"));
                    return;
                }

                // The whole file is read into one string for the parser, which throws on content
                // it cannot parse; the catch below reports that as a failed upload.
                StreamReader stream_reader = new StreamReader(FileUpload1.PostedFile.InputStream);
                string metadata_content = stream_reader.ReadToEnd();

                // get the structured representation
                var metaData = Helper.GetStructuredServiceProviderMetadata(metadata_content);

                // disable the upload button
                btnConfirm.Enabled = false;
                // update urls
                tbxlSSO_Assertion_Consumer_Service_URL.Text = metaData.AssertionConsumingService;
                // The entity ID fills both the SP login URL and the SP issuer, as in
                // btnConfirm_Click.
                tbxSSO_SP_Login_URL.Text = metaData.EntityID;
                tbxSSO_SP_Issuer.Text = metaData.EntityID;
                tbxSSO_Audience_URI.Text = metaData.Audience ?? "";
                if (!metaData.SingleLogoutServiceURL.IsNullOrEmpty())
                {
                    tbxSSO_SP_Logout_URL.Text = metaData.SingleLogoutServiceURL;
                }
                if (!metaData.SingleLogoutServiceBinding.IsNullOrEmpty())
                {
                    ddlblSSO_Logout_Binding.PopulateSsoSloBinding(metaData.SingleLogoutServiceBinding);
                }
                chkSPLogoutReguiresSignedRequests.Checked = (metaData.AuthnRequestsSigned);

                // The name choice comes from the upload dialog's own checkbox, not the one in the
                // URL dialog.
                SetAppName(metaData.ServiceName, chkUseMetaDataUploadAppName.Checked);

                // An empty attribute list serializes to null, so the existing grid rows are kept.
                BuildSsoAppGrid(SerializeAttributes(metaData.Attributes));
                this.AddToastSuccessMessage(this.Page, this.GetType(), GetSystemMessage("SsoUploadSucceeded"));
            }
            catch (Exception vm_ex)
            {
                DisplayFormErrorMsg(vm_ex.Message, System.Drawing.Color.Red, phErrorMsgBoxLocal);
                AddToastErrorMessage(Page, GetType(), GetSystemMessage("SsoUploadFailed"));
            }
        }

        /// <summary>
        /// Sets the application name to use in all cases setting using the windows control or using
        /// the MetaData it was uploaded with. 
        /// </summary>
        /// <param name="serviceName">sets the name from the metadata by the service name element</param>
        /// <param name="useMetaData">use the name from the uploaded metadata</param>
        private void SetAppName(string serviceName, bool useMetaData)
        {
            // Replaces the name when the box is empty, when it still holds the default text
            // SetDataFields put there in add mode, or when the caller asks to use the metadata.
            // For example, a typed name "HR Portal" is kept unless the checkbox is ticked.
            if (tbxSSO_App_Name.Text.IsNullOrEmpty()
             || tbxSSO_App_Name.Text.Equals(GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxLabelDefaultCustomAppName"))
             || useMetaData)
            {
                // A null or empty service name is written as is, which can leave the name box
                // empty and make GetControls reject the next save.
                tbxSSO_App_Name.Text = serviceName;
            }
        }
    }
}

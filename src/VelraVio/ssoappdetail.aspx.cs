/*
 * Lets a user who passes the super-admin check create or edit a SAML 2 SSO application template.
 * On first load the record id is taken from session, where -1 means a new record, and is kept in
 * view state across postbacks. SetDataFields then either fills in defaults or loads the record and
 * hands it to SetControls. On save, btnAction_Click loads or creates the record, and GetControls
 * validates the form and copies it back. The record is then inserted or updated and an audit entry
 * is written. After an insert the new id replaces -1, so later saves update that record.
 */
#region Using Directives

using System;
using System.Collections;
using System.Data;
using System.Drawing;
using System.IO;
using System.Text;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using SyleLioClassLib;
using SyleLioClassLib.Database;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Utility;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Constants;

#endregion

namespace VelraVio
{
    public class SsoAppDetail : spCommonPage
    {

        #region Controls

        protected HtmlForm form1;
        protected Label lblPageHeader;
        protected LinkButton btlSave;
        protected LinkButton btlClose;
        protected Label lblpdivIdpSettings;
        protected Label lblSSO_App_Name;
        protected TextBox tbxSSO_App_Name;
        protected Label lblSSOIdPIssuer;
        protected TextBox tbxSSOIdPIssuer;
        protected Label lblSSO_Subject_Type;
        protected DropDownList ddlSSO_Subject_Type;
        protected Label lblSSO_Subject_Source;
        protected DropDownList ddlSSO_Subject_Source;
        protected Label lblSSO_Assertion_Valid_For;
        protected Label lblAssertionTimeDays;
        protected DropDownList ddl_Time_Span_DD;
        protected Label lblAssertionTimeHours;
        protected DropDownList ddl_Time_Span_HH;
        protected Label lblAssertionTimeMinutes;
        protected DropDownList ddl_Time_Span_MM;
        protected Label lblAssertionTimeSeconds;
        protected DropDownList ddl_Time_Span_SS;
        protected Label lblpdivSPSettings;
        protected Label lblSSO_SP_Issuer;
        protected TextBox tbxSSO_SP_Issuer;
        protected Label lblSSO_Assertion_Consumer_Service_URL;
        protected TextBox tbxlSSO_Assertion_Consumer_Service_URL;
        protected Label lblSSO_Audience_URI;
        protected TextBox tbxSSO_Audience_URI;
        protected Label lblSSO_Start_Options;
        protected DropDownList ddlblSSO_Start_Options;
        protected Label lblSSO_SP_Login_URL;
        protected TextBox tbxSSO_SP_Login_URL;
        protected Label lblSSO_SP_Logout_URL;
        protected TextBox tbxSSO_SP_Logout_URL;
        protected Label lblpdivAttributeSettings;
        protected EO.Web.Grid GridApps;
        protected EO.Web.ScriptEvent scriptEventCommand;
        protected Button btnAction;
        protected Button btnClose;

        #endregion

        #region Data Fields
        /// <summary>
        /// -1 means add mode and a positive id means an existing record is being edited; page
        /// fields don't survive between requests, so the value is carried in ViewState["Id"].
        /// </summary>
        private int _id = -1;
        public Boolean IsUpdate => _id > 0;

        #endregion

        #region Page Methods

        protected void Page_Load(object sender, EventArgs e)
        {
            // CheckSession runs first with the admin role list; the narrower super-admin check
            // below audits anyone else and sends them to home.aspx.
            CheckSession(GetType().Name, SyleLioUserRoleUtility.GetAdminRoleList());
            SetCurrentTab(NavigationTabs.m_SSOTab, null, null);
            // The super administrator check runs on every request, postbacks included.
            if (!SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser))
            {
                WriteRoleViolationAudit(GetType().Name, "invalid request");
                Response.Redirect("home.aspx");
                return;
            }
            if (!IsPostBack)
            {
                // Label and tooltip texts are looked up by message key only on the first request;
                // view state keeps them on postbacks.
                lblpdivIdpSettings.Text = GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxdivIdpSettings");
                lblSSOIdPIssuer.Text = GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxLabelIdPIssuerConfig");
                lblSSOIdPIssuer.ToolTip = GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxTootTipIdPIssuerConfig");
                lblSSO_Subject_Type.Text = GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxLabelSSOSubjectType");
                lblSSO_Subject_Source.Text = GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxLabelSSOSubjectSource");

                lblpdivAttributeSettings.Text = GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxdivAttributeSettings");

                lblpdivSPSettings.Text = GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxdivSPSettings");

                lblSSO_SP_Issuer.Text = GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxLabelSPIsser");
                lblSSO_SP_Login_URL.Text = GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxLabelSPLoginURL");
                lblSSO_SP_Logout_URL.Text = GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxLabelSPLogoutURL");
                lblSSO_Assertion_Consumer_Service_URL.Text = GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxLabelSPACSURL");
                lblSSO_Audience_URI.Text = GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxLabelSPAudience");
                lblSSO_Assertion_Valid_For.Text = GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxLabelAssertionLifetime");
                lblSSO_Start_Options.Text = GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxLabelAppStartOptions");
                lblAssertionTimeHours.Text = GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxLabelTimeHours");
                lblAssertionTimeMinutes.Text = GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxLabelTimeMinutes");
                lblAssertionTimeSeconds.Text = GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxLabelTimeSeconds");
                lblAssertionTimeDays.Text = GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxLabelTimeDays");

                // Without a session id, _id stays -1 and the page opens in add mode.
                if (Session["SSOAppId"] != null)
                {
                    _id = (int)Session["SSOAppId"];
                }
                // Stored before SetDataFields, so the id is kept even if loading the record fails.
                ViewState["Id"] = _id;

                // Columns 1 and 2 hold attribute name and value; GetControls reads the cells by
                // these same indexes when saving.
                GridApps.Columns[0].HeaderText = GetSystemMessage("GEN_LabelGridAction");
                GridApps.Columns[1].HeaderText = GetSystemMessage("GEN_LabelGridAttributeName");
                GridApps.Columns[2].HeaderText = GetSystemMessage("GEN_LabelGridAttributevalue");

                SetDataFields();
            }
            else
            {
                // Click handlers run after Page_Load, so resetting these labels to black here
                // means only errors found in this submission show red.
                lblSSO_App_Name.ForeColor = Color.Black;
                lblSSO_Assertion_Consumer_Service_URL.ForeColor = Color.Black;
                lblSSO_Audience_URI.ForeColor = Color.Black;
                lblSSOIdPIssuer.ForeColor = Color.Black;
                _id = (int) ViewState["Id"];
            }
            // Runs on every request after both branches, so the title and close button text are
            // set each time.
            SetPageTitle();
        }

        /// <summary>
        /// Saves the form. For add it fills a new record; otherwise it loads the stored one, so
        /// properties GetControls doesn't set keep their stored values. The connection is closed in
        /// finally on every path, including the early return after failed validation.
        /// </summary>
        protected void btnAction_Click(object sender, EventArgs e)
        {
            var conn = new Connection();
            var interfaceTable = new InterfaceSsoApps();
            try
            {
                if (conn.Connect(false))
                {
                    conn.OpenConnection();
                    var apps = (_id == -1) ? new TableSSOApps() : interfaceTable.GetSsoApps(conn, _id);
                    // A null lookup is reported to the user as no record to update, and nothing is
                    // saved.
                    if (apps == null)
                    {
                        DisplayFormErrorMsg(GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxMsgErrorNoRecordToUpdate"), Color.Red);
                    }
                    else
                    {
                        // by receives the audit summary built by GetControls; it is logged only
                        // when the save succeeds.
                        var success = GetControls(conn, apps, out var by);
                        if (success == false)
                        {
                            // GetControls has already shown the errors; returning skips the save,
                            // the audit entry and the SetPageTitle call at the end.
                            return;
                        }

                        if (!IsUpdate) // add
                        {
                            success = interfaceTable.InsertSsoApp(conn, apps);
                            if (success)
                            {
                                AddToastSuccessMessage(Page, GetType(), GetSystemMessage("SsoAddSaml2AppTemplateSucceeded"));
                                // Keeping the id from apps after the insert switches the page to
                                // update mode, so a second click updates this record rather than
                                // adding another.
                                _id = apps.Id;
                                ViewState["Id"] = _id;
                                SetPageTitle();
                            }
                            else
                            {
                                AddToastErrorMessage(Page, GetType(), GetSystemMessage("SsoAddSaml2AppTemplateFailed"));
                            }

                            // Success is logged as informational with the change summary; failure
                            // is logged as an error with the data layer's last error text.
                            WriteModifiedObjectAuditRecord(conn, m_ospSession.CurrentUser.PartnerId, success ? AuditResultCode.Success : AuditResultCode.DatabaseError, (success ? AuditSeverity.Informational : AuditSeverity.Error), AuditObjectType.SsoAppTemplate, AuditObjectAction.Add, apps.SSOAppName, success ? by : interfaceTable.GetLastError());
                        }
                        else // update
                        {
                            success = interfaceTable.UpdateSsoApp(conn, apps);
                            if (success)
                            {
                                AddToastSuccessMessage(Page, GetType(), GetSystemMessage("SsoUpdateSaml2AppTemplateSucceeded"));
                            }
                            else
                            {
                                AddToastErrorMessage(Page, GetType(), GetSystemMessage("SsoUpdateSaml2AppTemplateFailed"));
                            }

                            WriteModifiedObjectAuditRecord(conn, m_ospSession.CurrentUser.PartnerId, success ? AuditResultCode.Success : AuditResultCode.DatabaseError, (success ? AuditSeverity.Informational : AuditSeverity.Error),
                                AuditObjectType.SsoAppTemplate, AuditObjectAction.Update, apps.SSOAppName, success ? by : interfaceTable.GetLastError());
                        }

                        if (!success)
                        {
                            DisplayFormErrorMsg(interfaceTable.GetLastError());
                        }
                        else
                        {
                            // The update caption's %1 is replaced with the saved app name for the
                            // header and title.
                            var caption = GetSystemMessage("frmTitleCustomizeSSOAppUpdate_aspx").Replace("%1", apps.SSOAppName);
                            Title = GetSystemMessage("frmTitlePrefix") + " :: " + caption;
                            lblPageHeader.Text = caption;
                        }
                    }
                }
                else
                {
                    DisplayFormErrorMsg(conn.GetLastError());
                }
            }
            catch (Exception ex)
            {
                DisplayFormErrorMsg(ex.Message);
            }
            finally
            {
                conn.CloseConnection();
            }
            // Runs after the finally, so Title ends as the prefix plus the update caption with %1
            // unreplaced, while lblPageHeader keeps the named caption set above.
            SetPageTitle();
        }

        /// <summary>
        /// True when a stored app is found under this name; GetControls uses it to reject names
        /// already taken.
        /// </summary>
        protected bool CheckSsoAppName(Connection conn, string appName)
        {
            var interfaceTable = new InterfaceSsoApps();
            var apps = interfaceTable.GetSsoAppByAppName(conn, appName);
            return apps != null;
        
        }

        protected void btnAction_Close(object sender, EventArgs e)
        {
            // Passing false lets the current request finish normally instead of ending it at once.
            Response.Redirect("ssoapps.aspx", false);
        }

        protected void scriptEvent_Command(object sender, CommandEventArgs e)
        {
            var ssoAppId = e.CommandArgument.ToString().ConvertIdToInt32();
            // Only the Configure command acts; any other command name is ignored and the page
            // renders normally.
            if (e.CommandName.Equals("Configure", StringComparison.OrdinalIgnoreCase))
            {
                // The chosen app id reaches ssoapps.aspx through session, not the query string.
                Session["FilterSSOAppId"] = ssoAppId;
                Response.Redirect("ssoapps.aspx", true);
            }
        }

        #endregion

        #region FormBuild

        /// <summary>
        /// DataSet.ReadXml infers tables from the elements, and the first table is bound to the
        /// grid. For the Attributes root with repeated Attribute elements that GetControls writes,
        /// that table has one row per Attribute with name and value columns. Empty input leaves the
        /// grid unbound; XML that can't be read shows the reader's message.
        /// </summary>
        private void BuildSsoAppGrid(string attrlist)
        {
            if (attrlist.IsNullOrEmpty()) return;
            try
            {
                var dataSet = new DataSet();
                var xmlString = new StringReader(attrlist);
                dataSet.ReadXml(xmlString);
                GridApps.DataSource = dataSet.Tables[0];
                GridApps.DataBind();
            }
            catch (Exception ex)
            {
                DisplayFormErrorMsg(ex.Message);
            }
        }

        /// <summary>
        /// Validates the form and, only if it passes, copies the fields into ssoApps; otherwise it
        /// shows the errors and returns false. All checks run before returning, so the user sees
        /// every problem at once. newSettings gets the audit text even when validation fails.
        /// </summary>
        private bool GetControls(Connection conn, TableSSOApps ssoApps, out string newSettings)
        {
            var errors = new ArrayList();
            
            var sb = new StringBuilder();
            // An out parameter must be set on every return path, including the catch, so an
            // exception before the later assignment leaves it empty.
            newSettings = sb.ToString();

            try
            {
                var error = false;
                if (tbxlSSO_Assertion_Consumer_Service_URL.Text.IsNullOrEmpty())
                {
                    errors.Add(GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxMsgErrorNoACS"));
                    lblSSO_Assertion_Consumer_Service_URL.ForeColor = Color.Red;
                    error = true;
                }
                // Only the ACS URL, IdP issuer and app name go into the audit summary, each as a
                // label and value item.
                sb.Append(FormatAuditModificationChangeItem(lblSSO_Assertion_Consumer_Service_URL.Text, tbxlSSO_Assertion_Consumer_Service_URL.Text));
                sb.Append(FormatAuditModificationChangeItem(lblSSOIdPIssuer.Text, tbxSSOIdPIssuer.Text));

                if (tbxSSO_App_Name.Text.IsNullOrEmpty())
                {
                    errors.Add(GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxMsgErrorNoAppName"));
                    lblSSO_App_Name.ForeColor = Color.Red;
                    error = true;
                }

                // A new app must use a name no stored app has; an existing app is checked only
                // when its name changed, so saving under its own name doesn't match itself.
                if (!IsUpdate || (IsUpdate && !tbxSSO_App_Name.Text.Equals(ssoApps.SSOAppName)))
                {
                    var appNameExists = CheckSsoAppName(conn, tbxSSO_App_Name.Text);
                    if (appNameExists)
                    {
                        errors.Add(GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxMsgErrorAppNameAlreadyInUse"));
                        lblSSO_App_Name.ForeColor = Color.Red;
                        error = true;
                    }
                }
                sb.Append(FormatAuditModificationChangeItem(lblSSO_App_Name.Text, tbxSSO_App_Name.Text));
                newSettings = sb.ToString();
                
                if (error)
                {
                    DisplayFormErrorMsg(errors);
                    return false;
                }
                
                ssoApps.SSOAppName = tbxSSO_App_Name.Text;
                // On each successful save through this page the app becomes SAML 2 and
                // user-defined, whatever it was before.
                ssoApps.SSOAppType = (int)SSOAppsTypeEnum.Saml2;
                ssoApps.SSODefaultSPLoginURL = tbxSSO_SP_Login_URL.Text;
                ssoApps.SSODefaultSPLogoutURL = tbxSSO_SP_Logout_URL.Text;
                // Stored as days:hours:minutes with a last field of 0, so selecting 1, 2 and 30
                // gives "1:2:30:0"; SetControls reads the same positions back.
                ssoApps.SSODefaultAssertionTimeSpanHHMMSS = ddl_Time_Span_DD.SelectedValue + ":" + ddl_Time_Span_HH.SelectedValue + ":" + ddl_Time_Span_MM.SelectedValue + ":0";
                ssoApps.SSODefaultAssertionConsumerServiceURL = tbxlSSO_Assertion_Consumer_Service_URL.Text;
                ssoApps.SSODefaultAudienceURI = tbxSSO_Audience_URI.Text;
                ssoApps.SSOIdPIssuer = tbxSSOIdPIssuer.Text;
                ssoApps.SSODefaultSPIssuer = tbxSSO_SP_Issuer.Text;
                ssoApps.SSODefaultSubjectType = ddlSSO_Subject_Type.SelectedValue.ToInt16();
                ssoApps.SSODefaultSubjectSource = ddlSSO_Subject_Source.SelectedValue.ToInt16();
                ssoApps.StockAppId = (int)SSOAppsStockAppIdEnum.UserDefined;
                ssoApps.SSODefaultAllowableInitiation = ddlblSSO_Start_Options.SelectedValue.ToInt16();
                ssoApps.SSODefaultSubjectSource = ddlSSO_Subject_Source.SelectedValue.ToInt16();

                var gridItems = GridApps.Items;
                // With no grid rows the stored attribute list is left unchanged.
                if (gridItems.Count > 0)
                {
                    // One XML document with an Attributes root and one Attribute element per row;
                    // BuildSsoAppGrid reads this shape back.
                    var gridValues = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Attributes>";

                    for (var i = 0; i < gridItems.Count; i++)
                    {
                        // Rows with an empty name cell are left out; if every row is empty the
                        // result is an Attributes element with no children.
                        if (!((string)gridItems[i].Cells[1].Value).IsNullOrEmpty())
                        {
                            gridValues += "<Attribute>";
                            gridValues += "<name>";
                            gridValues += ((string)gridItems[i].Cells[1].Value).HtmlEncode();
                            gridValues += "</name>";
                            gridValues += "<value>";
                            gridValues += ((string)gridItems[i].Cells[2].Value).HtmlEncode();
                            gridValues += "</value>";
                            gridValues += "</Attribute>";
                        }
                    }
                    gridValues += "</Attributes>";
                    ssoApps.SSODefaultAttributeListValuePairs = gridValues;
                }
            }
            catch (Exception ex)
            {
                // Any exception while validating or copying shows its message and returns false,
                // so the caller skips the save even if ssoApps was partly filled.
                DisplayFormErrorMsg(ex.Message, Color.Red);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Fills the form from a stored app, or with add-mode defaults when there is none. Text
        /// boxes are overwritten only by non-empty stored values, so an empty column leaves
        /// whatever the control already holds.
        /// </summary>
        private void SetControls(TableSSOApps ssoApps)
        {
            if (_id == -1 || ssoApps == null)
            {
                // Add mode passes 20 to the minutes list, 0 to days, hours and seconds, and 0 to
                // both subject lists.
                tbxSSOIdPIssuer.Text = "https://sso.identity.example/a/";
                ddlSSO_Subject_Type.PopulateSsoSubjectType("0");
                ddlSSO_Subject_Source.PopulateSsoSubjectSource("0");
                ddl_Time_Span_MM.PopulateMinutesTimeSpan(20);
                ddl_Time_Span_SS.PopulateSeconds(0);
                ddl_Time_Span_HH.PopulateHoursTimeSpan(0);
                ddl_Time_Span_DD.PopulateDaysTimeSpan(0);
                // ToString("D") on the int gives its plain decimal digits, the same string form
                // the update branch passes.
                ddlblSSO_Start_Options.PopulateSsoAppStartOptions(((int)SSOAppsStartOptionsEnum.AllowIdPInitiation).ToString("D"));
            }
            else
            {
                ddlSSO_Subject_Type.PopulateSsoSubjectType(ssoApps.SSODefaultSubjectType.ToString());
                ddlSSO_Subject_Source.PopulateSsoSubjectSource(ssoApps.SSODefaultSubjectSource.ToString());
                // These defaults stand when the stored span is empty or doesn't split into 3 or 4
                // parts: 0 days, 0 on the hours list and 20 on the minutes list.
                var day = 0;
                var hour = 20;
                var minute = 0;

                try
                {
                    if (!ssoApps.SSODefaultAssertionTimeSpanHHMMSS.IsNullOrEmpty())
                    {
                        var timeCodes = ssoApps.SSODefaultAssertionTimeSpanHHMMSS.Split(':');
                        // Parts map by position. Four parts are written by GetControls as days,
                        // hours and minutes, so "1:2:30:0" gives 1 day, 2 hours and 30 minutes.
                        // Three parts carry no days, so "2:30:0" gives 2 hours and 30 minutes.
                        switch (timeCodes.Length)
                        {
                            case 3:
                                minute = timeCodes[0].ToInt32();
                                hour = timeCodes[1].ToInt32();
                                timeCodes[2].ToInt32();
                                break;
                            case 4:
                                day = timeCodes[0].ToInt32();
                                minute = timeCodes[1].ToInt32();
                                hour = timeCodes[2].ToInt32();
                                timeCodes[3].ToInt32();
                                break;
                        }
                    }
                }
                catch
                {
                    // time format conversion...
                }
                // The variables are used as they stand: hour holds the later field and goes to the
                // minutes list, and minute holds the earlier one and goes to the hours list.
                // Together with the positions above, this round-trips what GetControls stores.
                ddl_Time_Span_MM.PopulateMinutesTimeSpan(hour);
                ddl_Time_Span_SS.PopulateMinutesTimeSpan(0);
                ddl_Time_Span_HH.PopulateHoursTimeSpan(minute);
                ddl_Time_Span_DD.PopulateDaysTimeSpan(day);

                // The start option can be changed only for user-defined apps; for other stock apps
                // the list is shown but disabled.
                ddlblSSO_Start_Options.Enabled = (ssoApps.StockAppId == (int)SSOAppsStockAppIdEnum.UserDefined);
                ddlblSSO_Start_Options.PopulateSsoAppStartOptions(ssoApps.SSODefaultAllowableInitiation.ToString());
            }

            // Add mode stops here after enabling the name box; the copying below needs a stored
            // record.
            if (_id == -1 || ssoApps == null)
            {
                tbxSSO_App_Name.Enabled = true;
                return;
            }

            if (!ssoApps.SSOAppName.IsNullOrEmpty())
            {
                tbxSSO_App_Name.Text = ssoApps.SSOAppName;
            }

            if (!ssoApps.SSODefaultSPLoginURL.IsNullOrEmpty())
            {
                tbxSSO_SP_Login_URL.Text = ssoApps.SSODefaultSPLoginURL;
            }

            if (!ssoApps.SSODefaultAssertionConsumerServiceURL.IsNullOrEmpty())
            {
                tbxlSSO_Assertion_Consumer_Service_URL.Text = ssoApps.SSODefaultAssertionConsumerServiceURL;
            }

            if (!ssoApps.SSODefaultAudienceURI.IsNullOrEmpty())
            {
                tbxSSO_Audience_URI.Text = ssoApps.SSODefaultAudienceURI;
            }

            if (!ssoApps.SSODefaultSPLogoutURL.IsNullOrEmpty())
            {
                tbxSSO_SP_Logout_URL.Text = ssoApps.SSODefaultSPLogoutURL;
            }

            if (!ssoApps.SSOIdPIssuer.IsNullOrEmpty())
            {
                tbxSSOIdPIssuer.Text = ssoApps.SSOIdPIssuer;
            }
            
            if (!ssoApps.SSODefaultSPIssuer.IsNullOrEmpty())
            {
                tbxSSO_SP_Issuer.Text = ssoApps.SSODefaultSPIssuer;
            }

            // The grid is bound only when attribute XML is stored; otherwise it is not bound here.
            if (!ssoApps.SSODefaultAttributeListValuePairs.IsNullOrEmpty())
            {
                BuildSsoAppGrid(ssoApps.SSODefaultAttributeListValuePairs);
            }
        }
        #endregion
         
        /// <summary>
        /// First-load setup. Add mode gets defaults and Add captions; update mode loads the record
        /// by _id and fills the form from it. A missing record, a failed connection or an exception
        /// shows an error and leaves the controls unfilled.
        /// </summary>
        private void SetDataFields()
        {
            if (_id == -1)
            {
                SetControls(null);
                // In add mode the name box is prefilled with the add page caption.
                tbxSSO_App_Name.Text = GetSystemMessage("frmTitleCustomizeSSOAppAdd_aspx");
                btnAction.Text = GetSystemMessage("GEN_ButtonAdd");
                btlSave.Text = GetSystemMessage("GEN_ButtonAdd");
                btlClose.Text = GetSystemMessage("GEN_ButtonClose");
                lblPageHeader.Text = GetSystemMessage("frmTitleCustomizeSSOAppAdd_aspx");
                return;
            }
            // Set before the load so the header has a caption even if the record can't be read;
            // the named caption replaces it on success.
            lblPageHeader.Text = GetSystemMessage("frmTitleCustomizeSSOAppUpdate_aspx");
            btnAction.Text = GetSystemMessage("GEN_ButtonUpdate");
            btlSave.Text = GetSystemMessage("GEN_ButtonUpdate");
            var conn = new Connection();
            var interfaceTable = new InterfaceSsoApps();
            try
            {
                if (conn.Connect(false))
                {
                    conn.OpenConnection();
                    var ssoApps = interfaceTable.GetSsoApps(conn, _id);
                    if (ssoApps != null)
                    {
                        var caption = GetSystemMessage("frmTitleCustomizeSSOAppUpdate_aspx").Replace("%1", ssoApps.SSOAppName);
                        Title = GetSystemMessage("frmTitlePrefix") + " :: " + caption;
                        lblPageHeader.Text = caption;
                        SetControls(ssoApps);
                        // Writes the loaded record's id back to view state for later postbacks.
                        ViewState["Id"] = ssoApps.Id;
                    }
                    else
                    {
                        DisplayFormErrorMsg(GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxMsgErrorNoRecordToUpdate"), Color.Red);
                    }
                }
                else
                {
                      DisplayFormErrorMsg(conn.GetLastError());
                }
            }
            catch (Exception ex)
            {
                DisplayFormErrorMsg(ex.Message);
            }
            finally
            {
                conn.CloseConnection();
            }
        }

        private void SetPageTitle()
        {
            // The update caption is used without replacing %1, in both add and update mode; the
            // named caption reaches the header only through lblPageHeader.
            Title = GetSystemMessage("frmTitlePrefix") + " :: " + GetSystemMessage("frmTitleCustomizeSSOAppUpdate_aspx");
            btnClose.Text = GetSystemMessage("GEN_ButtonClose");
        }
    }
}

/*
 * Backs an admin page that adds or edits SSO app templates: a dropdown picks an existing app, and
 * the form shows its identity provider settings, service provider URLs, assertion lifetime, start
 * options and a grid of attribute name/value pairs. Page_Load checks access first, then on the
 * first request fills the dropdown, takes the selected app's id and loads that app into the
 * controls. The id of the record being edited lives in _id and is carried across postbacks in
 * ViewState["Id"]. IsUpdate, true when that id is above zero, decides between insert and update
 * everywhere. Saving runs GetControls to validate the form and copy it into a TableSSOApps row
 * before the insert or update call.
 */
using System;
using System.Collections;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using EO.Web;
using System.Drawing;
using SyleLioClassLib.Enums;

using SyleLioClassLib.Extensions;
using SyleLioClassLib;
using SyleLioClassLib.Utility;
using System.IO;
using SyleLioClassLib.Database;

namespace VelraVio
{
    public class CustomizeSsoAppTemplate : spCommonPage
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
        protected global::System.Web.UI.WebControls.Label lblPageHeader;
        protected global::System.Web.UI.WebControls.LinkButton btlSave;
        protected global::System.Web.UI.WebControls.LinkButton btlClose;
        protected global::System.Web.UI.WebControls.Label lblpdivIdpSettings;
        protected global::System.Web.UI.WebControls.Label lblSSOApp;
        protected global::System.Web.UI.WebControls.DropDownList ddlSSOApp;
        protected global::System.Web.UI.WebControls.Label lblSSO_App_Name;
        protected global::System.Web.UI.WebControls.TextBox tbxSSO_App_Name;
        protected global::System.Web.UI.WebControls.Label lblSSOIdPIssuer;
        protected global::System.Web.UI.WebControls.TextBox tbxSSOIdPIssuer;
        protected global::System.Web.UI.WebControls.Label lblSSO_Subject_Type;
        protected global::System.Web.UI.WebControls.DropDownList ddlSSO_Subject_Type;
        protected global::System.Web.UI.WebControls.Label lblSSO_Subject_Source;
        protected global::System.Web.UI.WebControls.DropDownList ddlSSO_Subject_Source;
        protected global::System.Web.UI.WebControls.Label lblSSO_Assertion_Valid_For;
        protected global::System.Web.UI.WebControls.Label lblAssertionTimeHours;
        protected global::System.Web.UI.WebControls.DropDownList ddl_Time_Span_HH;
        protected global::System.Web.UI.WebControls.Label lblAssertionTimeMinutes;
        protected global::System.Web.UI.WebControls.DropDownList ddl_Time_Span_MM;
        protected global::System.Web.UI.WebControls.Label lblAssertionTimeSeconds;
        protected global::System.Web.UI.WebControls.DropDownList ddl_Time_Span_SS;
        protected global::System.Web.UI.WebControls.Label lblpdivSPSettings;
        protected global::System.Web.UI.WebControls.Label lblSSO_SP_Issuer;
        protected global::System.Web.UI.WebControls.TextBox tbxSSO_SP_Issuer;
        protected global::System.Web.UI.WebControls.Label lblSSO_Assertion_Consumer_Service_URL;
        protected global::System.Web.UI.WebControls.TextBox tbxlSSO_Assertion_Consumer_Service_URL;
        protected global::System.Web.UI.WebControls.Label lblSSO_Audience_URI;
        protected global::System.Web.UI.WebControls.TextBox tbxSSO_Audience_URI;
        protected global::System.Web.UI.WebControls.Label lblSSO_Start_Options;
        protected global::System.Web.UI.WebControls.DropDownList ddlblSSO_Start_Options;
        protected global::System.Web.UI.WebControls.Label lblSSO_SP_Login_URL;
        protected global::System.Web.UI.WebControls.TextBox tbxSSO_SP_Login_URL;
        protected global::System.Web.UI.WebControls.Label lblSSO_SP_Logout_URL;
        protected global::System.Web.UI.WebControls.TextBox tbxSSO_SP_Logout_URL;
        protected global::System.Web.UI.WebControls.Label lblpdivAttributeSettings;
        /// <summary>
        /// Holds the attribute rows. On save, cell 1 is read as the attribute name and cell 2 as
        /// its value. The headers of columns 0 to 2 are localized on the first request.
        /// </summary>
        protected global::EO.Web.Grid GridApps;
        protected global::EO.Web.ScriptEvent scriptEventCommand;
        protected global::System.Web.UI.WebControls.Button btnAction;
        protected global::System.Web.UI.WebControls.Button btnClose;

        #region Common methodtree
        protected void Page_Load(object sender, EventArgs e)
        {
            // Runs before the super administrator test below, which reads
            // m_ospSession.CurrentUser.
            CheckSession(GetType().Name, SyleLioUserRoleUtility.GetAdminRoleList());

            // Set Current tab
            SetCurrentTab(NavigationTabs.m_SSOTab, null, null);

            // The super administrator check runs on every request, postbacks included. A failed
            // check is audited and then redirected.
            if (!SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser))
            {
                WriteRoleViolationAudit(GetType().Name, "invalid request");
                Response.Redirect("home.aspx");
                // Response.Redirect with a single argument already ends the response. The return
                // keeps the rest of Page_Load from running even so.
                return;
            }

            // Labels, grid headers, the app list and the form fields are filled only on the first
            // request. On postbacks, view state keeps them.
            if (!IsPostBack)
            {
                this.lblSSOApp.Text = this.GetSystemMessage("frmTitleCustomizeSsoAppTemplate_aspxLabelSSOApp");

                this.lblpdivIdpSettings.Text = this.GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxdivIdpSettings");
                this.lblSSOIdPIssuer.Text = this.GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxLabelIdPIssuer");
                this.lblSSO_Subject_Type.Text = this.GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxLabelSSOSubjectType");
                this.lblSSO_Subject_Source.Text = this.GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxLabelSSOSubjectSource");
                this.lblpdivAttributeSettings.Text = this.GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxdivAttributeSettings");

                this.lblpdivSPSettings.Text = this.GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxdivSPSettings");
                this.lblSSO_SP_Issuer.Text = this.GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxLabelSPIsser");
                this.lblSSO_SP_Login_URL.Text = this.GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxLabelSPLoginURL");
                this.lblSSO_SP_Logout_URL.Text = this.GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxLabelSPLogoutURL");
                this.lblSSO_Assertion_Consumer_Service_URL.Text = this.GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxLabelSPACSURL");
                this.lblSSO_Audience_URI.Text = this.GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxLabelSPAudience");
                this.lblSSO_Assertion_Valid_For.Text = this.GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxLabelAssertionLifetime");
                this.lblSSO_Start_Options.Text = this.GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxLabelAppStartOptions");

                this.lblAssertionTimeHours.Text = this.GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxLabelTimeHours");
                this.lblAssertionTimeMinutes.Text = this.GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxLabelTimeMinutes");
                this.lblAssertionTimeSeconds.Text = this.GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxLabelTimeSeconds");

                GridApps.Columns[0].HeaderText = this.GetSystemMessage("GEN_LabelGridAction");
                GridApps.Columns[1].HeaderText = this.GetSystemMessage("GEN_LabelGridAttributeName");
                GridApps.Columns[2].HeaderText = this.GetSystemMessage("GEN_LabelGridAttributevalue");

                // LoadApps must run before SetDataFields. It sets _id from the dropdown's
                // selection, and SetDataFields uses that id to choose between the add and edit
                // layouts.
                LoadApps();
                SetDataFields();
            }
            else
            {
                // GetControls turns the labels of missing required fields red. Each postback
                // resets them to black first, so only the current failures stay red.
                lblSSO_App_Name.ForeColor = Color.Black;
                lblSSO_Assertion_Consumer_Service_URL.ForeColor = Color.Black;
                lblSSO_Audience_URI.ForeColor = Color.Black;
                lblSSOIdPIssuer.ForeColor = Color.Black;

                // Restores the edited record's id, written by SetDataFields or after a successful
                // insert. Without it _id stays at -1, and IsUpdate would treat the form as a new
                // app.
                _id = ViewState["Id"] != null ? (int)ViewState["Id"] : -1;
            }
            
            // Runs last on every request and sets both save buttons to the update caption,
            // replacing the add caption that SetDataFields gives on the first request. The
            // dropdown handler runs after this, so an add caption it sets stays for that response.
            SetPageTitle();
        }

        /// <summary>
        /// Saves the form. A new app starts from an empty row carrying the current _id. An existing
        /// app reloads its stored row, so fields the form does not touch keep their values.
        /// GetControls then fills the row, and InsertSsoApp or UpdateSsoApp writes it. Every
        /// outcome is shown through DisplayFormErrorMsg, and the connection is closed in finally.
        /// </summary>
        protected void btnAction_Click(object sender, EventArgs e)

        {
            Connection conn = new Connection();
            InterfaceSsoApps interfaceObject = new InterfaceSsoApps();
            TableSSOApps row = new TableSSOApps();

            try
            {
                if (conn.Connect())
                {
                    conn.OpenConnection();

                    if (!IsUpdate)
                    {
                        row.Id = _id;
                    }
                    else
                    {
                        row = interfaceObject.GetSsoApps(conn, this._id);
                    }

                    // Can be null only on the update path, when GetSsoApps finds no row for _id.
                    if (row == null)
                    {
                        DisplayFormErrorMsg(this.GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxMsgErrorNoRecordToUpdate"), Color.Red);
                    }
                    else
                    {
                        // A validation failure returns here because GetControls has already shown
                        // its messages. The finally block still closes the connection.
                        if (!GetControls(row))
                        {
                            return;
                        }

                        bool isSelectSuccessful;

                        if (!IsUpdate)
                        {
                            isSelectSuccessful = interfaceObject.InsertSsoApp(conn, row);

                            // display user add success
                            if (isSelectSuccessful)
                            {
                                DisplayFormErrorMsg(GetSystemMessage("GEN_DataAddedSuccessfully"), Color.Green);
                                // Takes row.Id as it stands after the insert and stores it in
                                // ViewState. The next postback then sees IsUpdate as true, so a
                                // second click updates the app instead of inserting it again.
                                _id = row.Id;
                                ViewState["Id"] = _id;
                                SetPageTitle();
                            }
                        }
                        else
                        {
                            isSelectSuccessful = interfaceObject.UpdateSsoApp(conn, row);

                            // display user update success
                            if (isSelectSuccessful)
                            {
                                DisplayFormErrorMsg(GetSystemMessage("GEN_DataUpdatedSuccessfully"), Color.Green);
                            }
                        }
                        // Both branches meet here. A false result from either write shows the
                        // interface's last error.
                        if (!isSelectSuccessful)
                        {
                            DisplayFormErrorMsg(interfaceObject.GetLastError(), Color.Red);
                        }
                    }
                }
                else
                {
                    DisplayFormErrorMsg(conn.GetLastError(), Color.Red);
                }
            }
            catch (Exception ex)
            {
                DisplayFormErrorMsg(ex.Message, Color.Red);
            }
            finally
            {
                conn.CloseConnection();
            }

            SetPageTitle();
        }

        /// <summary>
        /// Passing false as endResponse lets the rest of the page lifecycle still run for this
        /// request.
        /// </summary>
        protected void btnAction_Close(object sender, EventArgs e)
        {
            Response.Redirect("clientcustomizesso.aspx",false);
        }


        /// <summary>
        /// True once _id is above zero. The default -1 and the value 0 both mean a new app.
        /// </summary>
        public bool IsUpdate
        {
            get { return _id > 0; }
        }

        /// <summary>
        /// Id of the app being edited. Each request starts it at -1, and it is then set from
        /// ViewState, the dropdown or LoadApps.
        /// </summary>
        private int _id = -1;
        #endregion

        /// <summary>
        /// This event runs after Page_Load, so the dropdown's id overrides the one restored from
        /// ViewState. SetDataFields then reloads the controls and, for an existing app, stores the
        /// new id in ViewState.
        /// </summary>
        protected void ddlSSOApp_SelectedIndexChanged(object sender, EventArgs e)
        {
            _id = ddlSSOApp.SelectedValue.ToInt32();
            SetDataFields();
        }

        /// <summary>
        /// Handles grid script commands, and only Configure acts. It passes the row's id to another
        /// page through Session["FilterSSOAppId"] and redirects, ending the response. Other command
        /// names do nothing.
        /// </summary>
        protected void scriptEvent_Command(object sender, CommandEventArgs e)
        {
            int commandArgumentId = e.CommandArgument.ToString().ConvertIdToInt32();

            if (e.CommandName.Equals("Configure", StringComparison.OrdinalIgnoreCase))
            {
                Session["FilterSSOAppId"] = commandArgumentId;

                Response.Redirect("clientcustomizessoapp.aspx",true);
            }
        }

        /// <summary>
        /// Fills the attribute grid from XML shaped the way GetControls writes it. DataSet.ReadXml
        /// infers a table from the repeated Attribute elements, with name and value columns, and
        /// that first table is bound.
        /// </summary>
        public void BuildSsoAppGrid(string attrlist)
        {
            // A null or empty list clears the grid. No attribute rows are bound.
            if (attrlist.IsNullOrEmpty())
            {
                GridApps.DataSource = new DataTable();
                GridApps.DataBind();
                return;
            }
            try
            {
                var dsAttributeList = new DataSet();
                dsAttributeList.ReadXml(new StringReader(attrlist));
                GridApps.DataSource = dsAttributeList.Tables[0];
                GridApps.DataBind();
            }
            catch (Exception ex)
            {
                // Malformed XML, or XML that yields no table so that Tables[0] fails, is shown as
                // a message. The grid's previous data source is left in place.
                DisplayFormErrorMsg(ex.Message, Color.Red);
            }
        }

        /// <summary>
        /// Validates the form and copies it into ssoApps. Returns false when a required field is
        /// missing or anything throws. All missing fields are collected before reporting, so one
        /// save shows every error and turns every matching label red. The app name is checked and
        /// copied only for new apps, so a name change on an existing app is not saved.
        /// </summary>
        protected bool GetControls(TableSSOApps ssoApps)
        {
            ArrayList errMsg = new ArrayList();
            try
            {

                bool hasErrorInControls = false;

                if (tbxlSSO_Assertion_Consumer_Service_URL.Text.IsNullOrEmpty())
                {
                    errMsg.Add(GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxMsgErrorNoACS"));
                    lblSSO_Assertion_Consumer_Service_URL.ForeColor = Color.Red;
                    hasErrorInControls = true;
                }

                if (tbxSSO_Audience_URI.Text.IsNullOrEmpty())
                {
                    errMsg.Add(GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxMsgErrorNoAudience"));
                    lblSSO_Audience_URI.ForeColor = Color.Red;
                    hasErrorInControls = true;
                }
                if (tbxSSOIdPIssuer.Text.IsNullOrEmpty())
                {
                    errMsg.Add(GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxMsgErrorNoIdpIssuer"));
                    lblSSOIdPIssuer.ForeColor = Color.Red;
                    hasErrorInControls = true;
                }
                if (!IsUpdate)
                {
                    if (tbxSSO_App_Name.Text.IsNullOrEmpty())
                    {
                        errMsg.Add(GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxMsgErrorNoAppName"));
                        lblSSO_App_Name.ForeColor = Color.Red;
                        hasErrorInControls = true;
                    }

                    ssoApps.SSOAppName = tbxSSO_App_Name.Text;
                }

                if (hasErrorInControls)
                {
                    DisplayFormErrorMsg(errMsg, Color.Red);
                    return false;
                }

                ssoApps.SSODefaultSPLoginURL = tbxSSO_SP_Login_URL.Text;
                ssoApps.SSODefaultSPLogoutURL = tbxSSO_SP_Logout_URL.Text;

                // Joins the three dropdown values with colons. For example, selected values "1",
                // "30" and "0" give "1:30:0". SetControls splits this string back on ':'.
                ssoApps.SSODefaultAssertionTimeSpanHHMMSS = ddl_Time_Span_HH.SelectedValue + ":" + ddl_Time_Span_MM.SelectedValue + ":" + ddl_Time_Span_SS.SelectedValue;

                ssoApps.SSODefaultAssertionConsumerServiceURL = tbxlSSO_Assertion_Consumer_Service_URL.Text;
                ssoApps.SSODefaultAudienceURI = tbxSSO_Audience_URI.Text;
                ssoApps.SSOIdPIssuer = tbxSSOIdPIssuer.Text;
                ssoApps.SSODefaultSPIssuer = tbxSSO_SP_Issuer.Text;
                ssoApps.SSODefaultSubjectType = ddlSSO_Subject_Type.SelectedValue.ToInt16();
                ssoApps.SSODefaultSubjectSource = ddlSSO_Subject_Source.SelectedValue.ToInt16();

                // Start options are read only when StockAppId is -1, the same case in which
                // SetControls enables that dropdown. Otherwise the row keeps its existing value.
                if (ssoApps.StockAppId == -1)
                {
                    ssoApps.SSODefaultAllowableInitiation = (int)ddlblSSO_Start_Options.SelectedValue.ToInt16();
                }

                ssoApps.SSODefaultSubjectSource = ddlSSO_Subject_Source.SelectedValue.ToInt16();

                var items = this.GridApps.Items;


                // With no grid rows the attribute list is left as it was, so an update keeps the
                // stored list.
                if (items.Count > 0)
                {
                    // Builds an Attributes root that holds one Attribute element per row, each
                    // with name and value children, which BuildSsoAppGrid reads back. Rows with an
                    // empty name are skipped. Names and values pass through HtmlEncode before they
                    // are placed between the tags.
                    String attrlist = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Attributes>";
                    for (int i = 0; i < items.Count; i++)
                    {
                        if (!String.IsNullOrEmpty((string)items[i].Cells[1].Value))
                        {
                            attrlist += "<Attribute>";
                            attrlist += "<name>";
                            attrlist += ((string)items[i].Cells[1].Value).HtmlEncode();
                            attrlist += "</name>";
                            attrlist += "<value>";
                            attrlist += ((string)items[i].Cells[2].Value).HtmlEncode();
                            attrlist += "</value>";
                            attrlist += "</Attribute>";
                        }
                    }
                    attrlist += "</Attributes>";
                    ssoApps.SSODefaultAttributeListValuePairs = attrlist;
                }
            }
            catch (Exception ex)
            {
                DisplayFormErrorMsg(ex.Message, Color.Red);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Fills the app dropdown and takes its selection as _id. On the first request _id is still
        /// -1, so PopulateSsoApps selects the first app and the page opens that app for editing.
        /// </summary>
        private void LoadApps()
        {
            // get db connection
            Connection conn = new Connection();

            try
            {
                // connect to db
                if (conn.Connect())
                {
                    conn.OpenConnection();
                    PopulateSsoApps(conn, ddlSSOApp, _id);
                    _id = ddlSSOApp.SelectedValue.ToInt32();

                }
                else
                {
                    DisplayFormErrorMsg(conn.GetLastError(), Color.Red);
                }
            }
            catch (Exception ex)
            {
                DisplayFormErrorMsg(ex.Message, Color.Red);
            }
            finally
            {
                conn.CloseConnection();
            }
        }

        /// <summary>
        /// Binds the full app list, showing the "SSO App Name" column and using the "Id" column as
        /// the value. A ListBox is handled directly; any other control is cast to DropDownList. A
        /// null dataset throws with the interface's last error. A null control returns after the
        /// list has been fetched.
        /// </summary>
        private static void PopulateSsoApps(Connection conn, Control listControl, int appId)
        {
            InterfaceSsoApps mInterfaceSsoApps = new InterfaceSsoApps();
            var dsSsoApps = mInterfaceSsoApps.GetSsoAppsList(conn, null);

            if (dsSsoApps == null)
            {
                throw (new Exception(mInterfaceSsoApps.GetLastError()));
            }

            if (listControl == null)
            {
                return;
            }
            if (listControl is ListBox)
            {
                var listBoxControl = (ListBox)listControl;
                listBoxControl.Items.Clear();
                listBoxControl.DataSource = dsSsoApps.Tables[0];
                listBoxControl.DataTextField = "SSO App Name";
                listBoxControl.DataValueField = "Id";
                listBoxControl.DataBind();

                for (var i = 0; i < listBoxControl.Items.Count; i++)
                {
                    // When appId is -1 the test is false for the first item, so index 0 is
                    // selected. Otherwise the loop stops at the matching value: appId 7 over
                    // values "3" and "7" selects index 1. With no match, no selection is made
                    // here.
                    if (listBoxControl.Items[i].Value != appId.ToString() && appId != -1)
                    {
                        continue;
                    }
                    listBoxControl.SelectedIndex = i;
                    break;
                }
            }
            else
            {
                var listBoxControl = (DropDownList)listControl;
                listBoxControl.Items.Clear();
                listBoxControl.DataSource = dsSsoApps.Tables[0];
                listBoxControl.DataTextField = "SSO App Name";
                listBoxControl.DataValueField = "Id";
                listBoxControl.DataBind();

                for (var i = 0; i < listBoxControl.Items.Count; i++)
                {
                    if (listBoxControl.Items[i].Value != appId.ToString() && appId != -1)
                    {
                        continue;
                    }
                    listBoxControl.SelectedIndex = i;
                    break;
                }
            }
        }

        /// <summary>
        /// Puts an app into the controls. New apps and a null app get defaults: subject type and
        /// source 0, a lifetime of 0 hours, 20 minutes and 0 seconds, and the IdpOnly start option
        /// as its numeric string. A stored app fills the dropdowns from its values and, on the
        /// update path, also fills the textboxes and the attribute grid.
        /// </summary>
        protected void SetControls(TableSSOApps ssoApps)
        {
            if (!IsUpdate || ssoApps == null)
            {
                ddlSSO_Subject_Type.PopulateSsoSubjectType("0");
                ddlSSO_Subject_Source.PopulateSsoSubjectSource("0");
                ddl_Time_Span_MM.PopulateMinutesTimeSpan(20);
                ddl_Time_Span_SS.PopulateMinutesTimeSpan(0);
                ddl_Time_Span_HH.PopulateHoursTimeSpan(0, true);
                ddlblSSO_Start_Options.PopulateSsoAppStartOptions(SSOAppsStartOptionsEnum.IdpOnly.ToString("D"));
            }
            else
            {
                ddlSSO_Subject_Type.PopulateSsoSubjectType(ssoApps.SSODefaultSubjectType.ToString());
                ddlSSO_Subject_Source.PopulateSsoSubjectSource(ssoApps.SSODefaultSubjectSource.ToString());

                int minutes = 20;
                int hours = 0;
                int seconds = 0;

                try
                {
                    if (!ssoApps.SSODefaultAssertionTimeSpanHHMMSS.IsNullOrEmpty())
                    {
                        // Only a value with exactly three parts is used. "2:15" splits into two
                        // parts and leaves the 0:20:0 defaults. A conversion that throws is
                        // swallowed, which keeps any parts assigned before it.
                        var length = ssoApps.SSODefaultAssertionTimeSpanHHMMSS.Split(':');
                        if (length.Length == 3)
                        {
                            hours = length[0].ToInt32();
                            minutes = length[1].ToInt32();
                            seconds = length[2].ToInt32();
                        }
                    }
                }
                catch
                {
                    // ignored
                }
                ddl_Time_Span_MM.PopulateMinutesTimeSpan(minutes);
                ddl_Time_Span_SS.PopulateSeconds(seconds);
                ddl_Time_Span_HH.PopulateHoursTimeSpan(hours, true);
                // The start option can be changed only for apps whose StockAppId is -1, the same
                // condition under which GetControls reads it.
                ddlblSSO_Start_Options.Enabled = (ssoApps.StockAppId == -1); 
                ddlblSSO_Start_Options.PopulateSsoAppStartOptions(ssoApps.SSODefaultAllowableInitiation.ToString());
            }

            // New apps keep the name textbox editable and leave the other textboxes unchanged.
            // SetDataFields then puts a default name in it.
            if (!IsUpdate)
            {
                tbxSSO_App_Name.Enabled = true;
                return;
            }

            // On the update path a null app leaves the textboxes and grid untouched after the
            // defaults above.
            if (ssoApps == null)
            {
                return;
            }

            tbxSSO_App_Name.Text = ssoApps.SSOAppName;

            // Empty stored values clear the textbox.
            tbxSSO_SP_Login_URL.Text = ssoApps.SSODefaultSPLoginURL;

            tbxlSSO_Assertion_Consumer_Service_URL.Text = ssoApps.SSODefaultAssertionConsumerServiceURL;

            tbxSSO_Audience_URI.Text = ssoApps.SSODefaultAudienceURI;

            tbxSSO_SP_Logout_URL.Text = ssoApps.SSODefaultSPLogoutURL;

            tbxSSOIdPIssuer.Text = ssoApps.SSOIdPIssuer;

            tbxSSO_SP_Issuer.Text = ssoApps.SSODefaultSPIssuer;

            // The grid rows come from the stored attribute XML, which GetControls writes back when
            // saving.
            BuildSsoAppGrid(ssoApps.SSODefaultAttributeListValuePairs);
        }

        /// <summary>
        /// Switches the form between adding and editing according to IsUpdate. Adding sets defaults
        /// and add captions without touching the database. Editing loads the app for _id, fills the
        /// controls and records its id in ViewState for later postbacks. If GetSsoApps returns
        /// null, reading ssoApps.Id throws and the exception's message is shown.
        /// </summary>
        private void SetDataFields()
        {
            if (!IsUpdate)
            {
                SetControls(null);
                tbxSSO_App_Name.Text = GetSystemMessage("frmTitleClientSettingsCustomizePartnerSSOApp_aspxLabelDefaultCustomAppName");
                btnAction.Text = GetSystemMessage("GEN_ButtonAdd");
                btlSave.Text = GetSystemMessage("GEN_ButtonAdd");
                btlClose.Text = GetSystemMessage("GEN_ButtonClose");
                return;
            }
            btnAction.Text = GetSystemMessage("GEN_ButtonUpdate");

            btlSave.Text = GetSystemMessage("GEN_ButtonUpdate");

            // get db connection
            Connection conn = new Connection();
            InterfaceSsoApps mInterface = new InterfaceSsoApps();
            try
            {
                // connect to db
                if (conn.Connect())
                {
                    conn.OpenConnection();

                    var ssoApps = mInterface.GetSsoApps(conn, _id);
                    SetControls(ssoApps);

                    // get id for when this is update of an existing app
                    ViewState["Id"] = ssoApps.Id;
                }
                else
                {
                    DisplayFormErrorMsg(conn.GetLastError(), Color.Red);
                    // A failed connection sets the stored id to -1, so the next postback treats
                    // the form as a new app.
                    ViewState["Id"] = -1;
                }
            }
            catch (Exception ex)
            {
                DisplayFormErrorMsg(ex.Message, Color.Red);
            }
            finally
            {
                conn.CloseConnection();
            }
        }

        /// <summary>
        /// Sets the window title and the button captions on every request. Both save buttons get
        /// the update caption here, whether or not the app is new.
        /// </summary>
        private void SetPageTitle()
        {
            btnAction.Text = GetSystemMessage("GEN_ButtonUpdate");
            Title = this.GetSystemMessage("frmTitlePrefix") + " :: " + GetSystemMessage("frmTitleCustomizeSsoAppTemplate_aspx");

            btlSave.Text = GetSystemMessage("GEN_ButtonUpdate");
            btnClose.Text = GetSystemMessage("GEN_ButtonClose");
        }
    }
}

/*
 * Starts a partner-user import by turning either an uploaded CSV/TXT file or an Active Directory
 * user query into a DataSet with one table named "import_data". That DataSet goes into session
 * with a source description and an AD flag, and the page then redirects to
 * partneruserimport2.aspx. The import-type dropdown switches the visible fields between the two
 * sources through SetDataFields. On the AD side, VerifyAdInputFields normalizes and checks the
 * inputs, GetAdGroups fills the filter helper list with group distinguished names, and Synchronize
 * builds the table from GetAdUsers. Once groups load, the AD credentials move into session under
 * "ADUsernme" and "ADPassword" and their boxes are hidden, so later requests read credentials from
 * session.
 */
using System;
using System.Collections.Specialized;
using System.Data;
using System.DirectoryServices;
using System.Drawing;
using System.IO;
using System.Web.UI;
using System.Web.UI.WebControls;
using SyleLioClassLib;
using SyleLioClassLib.Utility;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Enums;

namespace VelraVio
{
    public partial class PartnerUserImport1 : spCommonPage
    {
        #region Page Events

        protected void Page_Load(object sender, EventArgs e)
        {
            // Runs on every request, postbacks included, before any other work, passing this
            // page's type name and the admin role list.
            CheckSession(GetType().Name, SyleLioUserRoleUtility.GetAdminRoleList());
            SetCurrentTab(NavigationTabs.m_PartnerUserTab);
            SetPageTitle();

            // First load only: localize the labels, fill the import type list, and clear the
            // import session keys so values from an earlier import are gone before a new one is
            // stored.
            if (!IsPostBack)
            {
                lblImportFile.Text = GetSystemMessage("frmTitlePartnerUserImportLabelImportFile");
                lblUserImportType.Text = GetSystemMessage("frmTitlePartnerUserImportLabelImportFileType");
                lblADEndPoint.Text = GetSystemMessage("frmTitlePartnerUserImportADLabelEndpoint");
                lblADFilter.Text = GetSystemMessage("frmTitlePartnerUserImportLabelADFilterType");
                lblADUsername.Text = GetSystemMessage("frmTitlePartnerUserImportLabelADUsername");
                lblADPassword.Text = GetSystemMessage("frmTitlePartnerUserImportLabelADPassword");
                lblFilterHelper.Text = GetSystemMessage("frmTitlePartnerUserImportLabelADFilterOptions");
                lblADDC.Text = GetSystemMessage("frmTitlePartnerUserImportLabelADDomainComponent");
                lblADOU.Text = GetSystemMessage("frmTitlePartnerUserImportLabelADOrganizationalUnit");
                btnShowGroups.Text = GetSystemMessage("frmTitlePartnerUserImportHplADFilterOptions");

                // Preselects the entry whose value is the Azure enum member formatted as its plain
                // number.
                DropDownListExtensions.PopulatePartnerUserImportType(ddlUserImportType, ((int)AuthenticationDirectoryEnum.Azure).ToString("D"), false);


                //
                // Remove session variables
                //
                Session["import_data"] = null;
                Session["import_filename"] = null;
                Session["import_data_map"] = null;
                Session["import_stats"] = null;
                Session["import_error_list"] = null;
            }
            else {
                // On postback every highlightable label goes back to black, so a red label
                // reflects only the validation done in this request.
                lblImportFile.ForeColor = Color.Black;
                lblADEndPoint.ForeColor = Color.Black;
                lblADPassword.ForeColor = Color.Black;
                lblADUsername.ForeColor = Color.Black;
                lblADDC.ForeColor = Color.Black;
                lblADOU.ForeColor = Color.Black;
            }
        }
        #endregion

        #region Event Handlers       
        /// <summary>
        /// Import type value 0 takes the CSV path and any other value takes the AD path. Both paths
        /// end by storing "import_data" in session and redirecting only on success.
        /// </summary>
        protected void btnAction_Click(object sender, EventArgs e)
        {
            if (ddlUserImportType.SelectedValue.ToInt32() == 0) {
                //
                // CSV
                //
                try {
                    // A missing upload or a zero-length stream counts as no file and highlights
                    // the file label.
                    if (FileUpload1.PostedFile == null || FileUpload1.FileContent.Length == 0) {
                        lblImportFile.ForeColor = Color.Red;
                        DisplayFormErrorMsg(GetSystemMessage("frmTitlePartnerUserImportMsgNoFileSpecified_aspx"));
                        return;
                    }
                    // Accepts any name that contains ".csv" or ".txt" anywhere after lower-casing,
                    // so "users.csv.bak" also passes.
                    if (FileUpload1.FileName.ToLower().IndexOf(".csv", StringComparison.Ordinal) < 0 && FileUpload1.FileName.ToLower().IndexOf(".txt", StringComparison.Ordinal) < 0) {
                        lblImportFile.ForeColor = Color.Red;
                        DisplayFormErrorMsg(GetSystemMessage("GEN_ValidImportFileCSV"));
                        return;
                    }
                    StreamReader file = new StreamReader(FileUpload1.PostedFile.InputStream);
                    DataSet ds = new DataSet();
                    // The parsed table is renamed "import_data", the same name Synchronize gives
                    // its table, so the next step sees one shape of session data for both sources.
                    DataTable dt = SyleLioClassLib.Utility.CsvParser.Parse(file);
                    dt.TableName = "import_data";

                    ds.Tables.Add(dt);

                    Session["import_data"] = ds;
                    Session["import_filename"] = FileUpload1.FileName;
                    // import_ad false marks the data as file-based. Redirect with false lets the
                    // rest of the page lifecycle finish instead of ending the request at this
                    // call.
                    Session["import_ad"] = false;
                    Response.Redirect("partneruserimport2.aspx", false);
                }
                catch (OutOfMemoryException) {
                    lblImportFile.ForeColor = Color.Red;
                    DisplayFormErrorMsg(GetSystemMessage("frmTitlePartnerUserImport_aspxMsgFileTooLarge").Replace("%1", FileUpload1.FileName));
                    return;
                }
                catch (Exception ex) {
                    // Any other failure shows a generic prefix followed by the exception message,
                    // and the page stays put.
                    DisplayFormErrorMsg(GetSystemMessage("frmTitlePartnerUserImport_aspxMsgExceptionOccurred") + ex.Message);
                    return;
                }
            }
            else {
                //
                // AD
                //
                if (!VerifyAdInputFields()) {
                    // VerifyAdInputFields has already shown its own message and highlighted the
                    // field.
                    return;
                }
                // Synchronize returns true only after it has stored the table in session. On false
                // it has already displayed the reason.
                if (Synchronize(tbxADEndPoint.Text, tbxADFilter.Text)) {
                    Response.Redirect("partneruserimport2.aspx", false);
                }
            }

        }

        protected void btnAction_Close(object sender, EventArgs e)
        {
            // Leaves the import without touching the import session keys.
            Response.Redirect("partnerusers.aspx", false);
        }


        /// <summary>
        /// Validates the AD inputs, then lists the directory's groups so the user can choose a
        /// filter instead of typing one.
        /// </summary>
        protected void btnShowGroups_Click(object sender, EventArgs eventArgs) {
            if (!VerifyAdInputFields()) {
                return;
            }            
            StringCollection groups = GetAdGroups(tbxADEndPoint.Text);
            // Null means the lookup failed. GetAdGroups has shown the error and made the
            // credential fields visible again.
            if (groups == null) {
                return;
            }

            // Visible boxes supply fresh credentials; when the boxes are hidden, the earlier
            // session value is kept. Hiding the boxes afterwards makes GetAdUsers, GetAdGroups and
            // VerifyAdInputFields read these session copies on later requests.
            Session["ADUsernme"] = tbxADUsername.Visible ? tbxADUsername.Text : Session["ADUsernme"];
            Session["ADPassword"] = tbxADPassword.Visible ? tbxADPassword.Text : Session["ADPassword"];
            lblADUsername.Visible = false;
            lblADPassword.Visible = false;
            tbxADUsername.Visible = false;
            tbxADPassword.Visible = false;

            // The group names go in together with the already normalized OU and DC text.
            WebUtil.PopulateAdImportList(ddlFilterHelper, groups, tbxADOU.Text, tbxADDC.Text);

            // Copies whichever entry is now selected into the filter box.
            SetFilterHelperFields();
            // Confirmation text goes through the shared message display in white, with %1 set to
            // the filter options label.
            DisplayFormErrorMsg(GetSystemMessage("frmTitlePartnerUserImport_aspxMsgADGroupsUpdated").Replace("%1", GetSystemMessage("frmTitlePartnerUserImportLabelADFilterOptions")), Color.White);
        }

        /// <summary>
        /// Copies a non-empty selected value into the AD filter box and keeps the group text and
        /// filter in session. An empty value leaves the filter box as it is.
        /// </summary>
        protected void SetFilterHelperFields() {
            if (!ddlFilterHelper.SelectedItem.Value.IsNullOrEmpty()) {

                tbxADFilter.Text = ddlFilterHelper.SelectedItem.Value;
                Session["frmTitlePartnerUserImport_aspx_ADGroup"] = ddlFilterHelper.SelectedItem.Text;
                Session["frmTitlePartnerUserImport_aspx_ADGroupFilter"] = ddlFilterHelper.SelectedItem.Value;
            }

        }

        protected void ddlFilterHelper_SelectedIndexChanged(object sender, EventArgs e) {
            SetFilterHelperFields();
        }

        protected void ddlUserImportType_SelectedIndexChanged(object sender, EventArgs e) {
            // The dropdown value picks the field set: 0 is CSV, anything else is AD.
            SetDataFields(ddlUserImportType.SelectedValue.ToInt32());
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Searches the whole subtree below the endpoint for group objects, loads only
        /// distinguishedName, and returns those names. A directory with no groups gives an empty
        /// collection. Any failure shows the error, re-shows the credential fields and returns
        /// null.
        /// </summary>
        private StringCollection GetAdGroups(string domain) {

            StringCollection groups = new StringCollection();
            string filter = "(&(objectCategory=group))";
            
            try {
                string path = "LDAP://" + domain;
                if (domain.ToUpper().StartsWith("LDAP://") || domain.ToUpper().StartsWith("LDAPS://")) {
                    path = domain;
                }
                
                // Credentials come from the visible boxes or, when hidden, from the session copies
                // stored by btnShowGroups_Click.
                DirectoryEntry entry = new DirectoryEntry(path) {
                    AuthenticationType = AuthenticationTypes.Secure,
                    Username = tbxADUsername.Visible ? tbxADUsername.Text : (string)Session["ADUsernme"],
                    Password = tbxADPassword.Visible ? tbxADPassword.Text : (string)Session["ADPassword"]
                };

                DirectorySearcher directorySearcher = new DirectorySearcher(entry, filter, new[] { "distinguishedName" }, SearchScope.Subtree);
                SearchResultCollection results = directorySearcher.FindAll();
                foreach (SearchResult result in results) {
                    ResultPropertyCollection resultPropColl = result.Properties;
                    if (resultPropColl.PropertyNames == null) {
                        continue;
                    }
                    foreach (string property in resultPropColl.PropertyNames) {
                        foreach (string value in resultPropColl[property]) {
                            // Only distinguishedName values are collected, matched ignoring case.
                            // Every value of that property is added.
                            if (property.Equals("distinguishedname", StringComparison.OrdinalIgnoreCase)) {
                                groups.Add(value);
                            }
                        }
                    }
                }
                return groups;
            }
            catch (Exception ex) {
                // %1 in the error text is replaced with the exception message.
                DisplayFormErrorMsg(GetSystemMessage("frmTitlePartnerUserImport_aspxMsgADImportError").Replace("%1", ex.Message));
                lblADUsername.Visible = true;
                lblADPassword.Visible = true;
                tbxADUsername.Visible = true;
                tbxADPassword.Visible = true;
                return null;
            }

        }

        /// <summary>
        /// Uses the same endpoint prefix rule as GetAdGroups. Returns every match for the filter,
        /// or for all user person objects when the filter is empty, loading only the five
        /// attributes Synchronize maps. Returns null after showing the error on any failure.
        /// </summary>
        private SearchResultCollection GetAdUsers(string domain, string filter) {
            string defaultFilter = "(&(objectCategory=person)(objectClass=user))";

            // Missing session credentials are set to empty strings, so a hidden box with nothing
            // stored yields "" rather than null.
            if (Session["ADUsernme"] == null) { Session["ADUsernme"] = string.Empty; }
            if (Session["ADPassword"] == null) { Session["ADPassword"] = string.Empty; }

            string usernameValue = tbxADUsername.Visible ? tbxADUsername.Text : (string)Session["ADUsernme"];
            string passwordValue = tbxADPassword.Visible ? tbxADPassword.Text : (string)Session["ADPassword"];
            
            try {
                DirectoryEntry entry = new DirectoryEntry(domain.ToUpper().StartsWith("LDAP://") || domain.ToUpper().StartsWith("LDAPS://") ? domain : "LDAP://" + domain) {
                    AuthenticationType = AuthenticationTypes.Secure,
                    Username = usernameValue,
                    Password = passwordValue
                };

                if (!filter.IsNullOrEmpty()) {
                    defaultFilter = filter;
                }

                // These attribute names correspond to the username, givenname, sn, mobile and mail
                // columns built in Synchronize.
                DirectorySearcher directorySearcher = new DirectorySearcher(entry, defaultFilter, new[] { "sn", "givenName", "sAMAccountName", "mobile", "mail" }, SearchScope.Subtree);
                SearchResultCollection results = directorySearcher.FindAll();

                return results;
            }
            catch (Exception ex) {
                DisplayFormErrorMsg(GetSystemMessage("frmTitlePartnerUserImport_aspxMsgADImportError").Replace("%1", ex.Message));
                return null;
            }
        }

        private void SetDataFields(int importType) {
            // CSV shows only the file upload and hides every AD control. It returns early, leaving
            // the filter helper and filter text untouched.
            if (importType == 0) { // CSV FILE                
                lblImportFile.Visible = true;
                FileUpload1.Visible = true;

                lblADEndPoint.Visible = false;
                tbxADEndPoint.Visible = false;

                tbxADFilter.Visible = false;
                lblADFilter.Visible = false;

                tbxADUsername.Visible = false;
                lblADUsername.Visible = false;
                tbxADPassword.Visible = false;
                lblADPassword.Visible = false;
                lblFilterHelper.Visible = false;
                ddlFilterHelper.Visible = false;
                btnShowGroups.Visible = false;


                lblADDC.Visible = false;
                lblADOU.Visible = false;
                tbxADDC.Visible = false;
                tbxADOU.Visible = false;
                return;
            }
            else { // Active Directory
                lblImportFile.Visible = false;
                FileUpload1.Visible = false;

                lblADEndPoint.Visible = true;
                tbxADEndPoint.Visible = true;

                tbxADFilter.Visible = true;
                lblADFilter.Visible = true;

                tbxADUsername.Visible = true;
                lblADUsername.Visible = true;
                tbxADPassword.Visible = true;
                lblADPassword.Visible = true;

                lblFilterHelper.Visible = true;
                ddlFilterHelper.Visible = true;

                lblADDC.Visible = true;
                lblADOU.Visible = true;
                tbxADDC.Visible = true;
                tbxADOU.Visible = true;

                btnShowGroups.Visible = true;
            }

            // Refills the helper list from an empty group collection plus the placeholder OU and
            // DC, without contacting the directory.
            WebUtil.PopulateAdImportList(ddlFilterHelper, new StringCollection(), GetDummyOU(), GetDummyDC());

            // Pre-fills a filter for all person user objects only when the box is blank, so a
            // filter the user typed survives switching types.
            if (tbxADFilter.Text.IsNullOrEmpty()) {
                tbxADFilter.Text = "(&(objectCategory=person)(objectclass=user))";
            }
        }

        /// <summary>
        /// Runs on every request so the buttons, title and header always carry localized text.
        /// </summary>
        private void SetPageTitle() {
            btnAction.Text = GetSystemMessage("GEN_ButtonNext");
            btnClose.Text = GetSystemMessage("GEN_ButtonClose");
            Title = GetSystemMessage("frmTitlePrefix") + " :: " + GetSystemMessage("frmTitlePartnerUserImport_aspx");
            lblPageHeader.Text = GetSystemMessage("frmTitlePartnerUserImport_aspx");
        }

        /// <summary>
        /// Turns the AD user search into the "import_data" table and stores it in session. Returns
        /// true only when at least one user was found and stored.
        /// </summary>
        private bool Synchronize(string domain, string directoryQuery) {
            try {
                SearchResultCollection searchResults = GetAdUsers(domain, directoryQuery);  

                // Null means GetAdUsers already displayed the error.
                if (searchResults == null) {
                    return false;
                }
                if (searchResults.Count == 0) {
                    // An empty result is an error naming the query through %1, and nothing is
                    // stored in session.
                    DisplayFormErrorMsg(GetSystemMessage("frmTitlePartnerUserImport_aspxMsgADNoUsersToImportError").Replace("%1", directoryQuery));
                    return false;
                }

                DataSet ds = new DataSet();
                DataTable dt = new DataTable {TableName = "import_data"};

                int id = 0;

                // All columns are untyped strings. An attribute missing from an entry leaves its
                // cell as DBNull.
                dt.Columns.Add("id");
                dt.Columns.Add("username");
                dt.Columns.Add("givenname");
                dt.Columns.Add("sn");
                dt.Columns.Add("mail");
                dt.Columns.Add("mobile");

                foreach (SearchResult result in searchResults) {
                    DataRow dtr = dt.NewRow();
                    ResultPropertyCollection resultPropColl = result.Properties;
                    // Row ids run 0, 1, 2, and so on, in search result order, as strings.
                    dtr["id"] = id.ToString();

                    if (resultPropColl.PropertyNames != null) {
                        foreach (string property in resultPropColl.PropertyNames) {
                            // Attribute names are matched ignoring case. If an attribute holds
                            // several values, each overwrites the last, so the final one stays.
                            foreach (string value in resultPropColl[property]) {
                                if (property.Equals("samaccountname", StringComparison.OrdinalIgnoreCase)) {
                                    dtr["username"] = value;
                                }
                                else if (property.Equals("givenname", StringComparison.OrdinalIgnoreCase)) {
                                    dtr["givenname"] = value;
                                }
                                else if (property.Equals("mail", StringComparison.OrdinalIgnoreCase)) {
                                    dtr["mail"] = value;
                                }
                                else if (property.Equals("mobile", StringComparison.OrdinalIgnoreCase)) {
                                    dtr["mobile"] = value;
                                }
                                else if (property.Equals("sn", StringComparison.OrdinalIgnoreCase)) {
                                    dtr["sn"] = value;
                                }

                            }

                        }
                    }
                    dt.Rows.Add(dtr);
                    id++;
                }

                ds.Tables.Add(dt);

                Session["import_data"] = ds;
                // The source description combines endpoint and query, for example "AD Import
                // Domain=corp.local Query=(&(objectCategory=person)(objectClass=user))". import_ad
                // true marks directory origin.
                Session["import_filename"] = "AD Import Domain=" + domain + " Query=" + directoryQuery;
                Session["import_ad"] = true;
            }
            catch (Exception ex) {
                // Failures while enumerating show the query text followed by the exception
                // message.
                DisplayFormErrorMsg(GetSystemMessage("frmTitlePartnerUserImport_aspxMsgADImportError").Replace("%1", directoryQuery) + " " + ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds a DC string only from a domain with exactly two dot-separated parts: "corp.local"
        /// gives "DC=corp,DC=local", while "corp" or "a.corp.local" gives an empty string.
        /// </summary>
        private string GetDCFromDomain(string domain) {

            string[] components = domain.Split('.');
            if (components.Length == 2) {
                return "DC=" + components[0] + ",DC=" + components[1];
            }

            return string.Empty;
        }

        private string GetDummyDC() {
            // Placeholder DC used to prefill the DC box and the helper list.
            return "DC=local,DC=net";
        }

        private string GetDummyOU() {
            // Placeholder OU used the same way.
            return "OU=local";
        }
        
        /// <summary>
        /// Checks the AD inputs in a fixed order and stops at the first problem, highlighting that
        /// label and showing a message. It also rewrites the DC and OU boxes into normalized form.
        /// </summary>
        private bool VerifyAdInputFields() {
            if (string.IsNullOrEmpty(tbxADEndPoint.Text)) {
                lblADEndPoint.ForeColor = Color.Red;
                DisplayFormErrorMsg(GetSystemMessage("frmTitlePartnerUserImport_aspxMsgADImportNoDomain"));
                return false;
            }
            if (string.IsNullOrEmpty(tbxADDC.Text)) {
                // A blank DC is derived from the endpoint when the endpoint has exactly two parts.
                tbxADDC.Text = GetDCFromDomain(tbxADEndPoint.Text);
            }

            // A DC that is still blank gets the placeholder and fails this time, so a second click
            // goes through with the placeholder unless the user edits it.
            if (string.IsNullOrEmpty(tbxADDC.Text)) {
                lblADDC.ForeColor = Color.Red;
                tbxADDC.Text = GetDummyDC();
                DisplayFormErrorMsg(GetSystemMessage("frmTitlePartnerUserImport_aspxMsgADImportNoDomainComponent"));
                return false;
            }

            // Trims, then adds the "DC=" prefix only when the text lacks it: "corp,DC=local"
            // becomes "DC=corp,DC=local".
            tbxADDC.Text = tbxADDC.Text.Trim();
            if (!tbxADDC.Text.StartsWith("DC=") ) {
                tbxADDC.Text = "DC=" + tbxADDC.Text;
            }

            // A blank OU follows the DC rule: placeholder inserted, request rejected, then trimmed
            // and given the "OU=" prefix when it is missing.
            if (string.IsNullOrEmpty(tbxADOU.Text)) {
                lblADOU.ForeColor = Color.Red;
                tbxADOU.Text = GetDummyOU();
                DisplayFormErrorMsg(GetSystemMessage("frmTitlePartnerUserImport_aspxMsgADImportNoOrganizationalUnit"));
                return false;
            }

            tbxADOU.Text = tbxADOU.Text.Trim();
            if (!tbxADOU.Text.StartsWith("OU=")) {
                tbxADOU.Text = "OU=" + tbxADOU.Text;
            }
          

            // A shown endpoint box requires a typed username. Otherwise a session username must
            // exist, and if it does not, the username fields are shown again.
            if (tbxADEndPoint.Visible) { // domain will be entered
                if (string.IsNullOrEmpty(tbxADUsername.Text)) {
                    lblADUsername.ForeColor = Color.Red;
                    DisplayFormErrorMsg(GetSystemMessage("frmTitlePartnerUserImport_aspxMsgADImportNoUsername"));
                    return false;
                }
            }
            else {
                if (Session["ADUsernme"] == null) {
                    lblADUsername.Visible = true;
                    tbxADUsername.Visible = true;
                    lblADEndPoint.ForeColor = Color.Red;
                    DisplayFormErrorMsg(GetSystemMessage("frmTitlePartnerUserImport_aspxMsgADImportNoDomain"));
                    return false;
                }
            }


            // A visible password box must be non-empty. When hidden, a session password must
            // exist, or the password fields reappear in red.
            if (tbxADPassword.Visible) {
                if (string.IsNullOrEmpty(tbxADPassword.Text)) {
                    lblADPassword.ForeColor = Color.Red;
                    DisplayFormErrorMsg(GetSystemMessage("frmTitlePartnerUserImport_aspxMsgADImportNoPassword"));
                    return false;
                }
            }
            else {
                if (Session["ADPassword"] == null) {
                    lblADPassword.Visible = true;
                    tbxADPassword.Visible = true;
                    lblADPassword.ForeColor = Color.Red;
                    DisplayFormErrorMsg(GetSystemMessage("frmTitlePartnerUserImport_aspxMsgADImportNoDomain"));
                    return false;
                }
            }

            // Reached only when every check passed, with DC and OU now trimmed and prefixed.
            return true;
        }
        #endregion
    }
}

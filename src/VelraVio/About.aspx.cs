/*
 * Renders the About page: build number, help-site details and, for users allowed to see it,
 * details read from the license file plus a database count of enabled partner users. On every
 * request Page_Load checks the session, selects the tab, sets the title and fills the version and
 * help labels. Postbacks stop there. Non-super-admins on hosted installs and all three partner
 * admin roles also stop before the license is read. A missing license file shows an error and ends
 * the load; otherwise each license field is formatted into its label. btnAction_Click simply sends
 * the user to home.aspx.
 */
using SyleLioClassLib;
using SyleLioClassLib.Configuration;
using SyleLioClassLib.Database;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Utility;
using System;
using System.Data.Common;
using System.Drawing;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Newtonsoft.Json;
using System.Reflection;

namespace VelraVio
{
    /// <summary>
    /// Page implementation for license interchange
    /// </summary>
    public class About : spCommonPage
    {
        protected HtmlForm form1;
        protected Label lblPageHeader;
        protected Label lblImportFileFormat;
        protected Label lblVersion;
        protected Label lblLicensePath;
        protected Label tbxLicensePath;
        protected Label lblLicenseFileName;
        protected Label tbxLicenseFileName;
        protected Label lblStatus;
        protected Label tbxStatus;
        protected Label lblLicenseVersion;
        protected Label tbxLicenseVersion;
        protected Label lblLicenseHosted;
        protected Label lblLicenseType;
        protected Label lblCommunity;
        protected CheckBox cbxCommunity;
        protected Label lblMaxUsers;
        protected Label tbxMaxUsers;
        protected Label lblActiveUsers;
        protected Label tbxActiveUsers;
        protected Label lblExpirationDate;
        protected Label tbxExpirationDate;
        protected Label lblUsage;
        protected Label tbxUsage;
        protected TextBox tbxUserData;
        protected HyperLink lblSite;

        /// <summary>
        /// Defaults to false and is assigned only after the license file has been read, so it stays
        /// false on postbacks and on every early return. It becomes true only for a version 2
        /// license that carries LicenseData.
        /// </summary>
        public Boolean ShowJsonLicenseDetails { get; set; }
        /// <summary>
        /// open the license
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            // Runs before any step that reads m_ospSession.CurrentUser.
            CheckSession(GetType().Name);
            //only display the home tab
            SetCurrentTab(NavigationTabs.m_HomeTab, NavigationTabs.m_HomeTabAbout);

            SetPageTitle();
            this.lblVersion.Text = string.Format("Build:&nbsp;{0}", Assembly.GetExecutingAssembly().GetName().Version.ToString());

            lblUsage.Text = GetSystemMessage("frmTitleAbout_aspxLabelUsage");

            String strProp = SyleLioConfiguration.HelpWebsiteName;

            // Each help setting replaces the control's existing text or link only when it is
            // configured.
            if (SyleLioClassLib.Extensions.StringExtensions.IsNullOrEmpty(strProp) == false)
            {
                lblSite.Text = strProp;
            }
            strProp = SyleLioConfiguration.HelpWebsiteUrl;
            if (SyleLioClassLib.Extensions.StringExtensions.IsNullOrEmpty(strProp) == false)
            {
                lblSite.NavigateUrl = strProp;
            }
            strProp = SyleLioConfiguration.HelpProductName;
            if (SyleLioClassLib.Extensions.StringExtensions.IsNullOrEmpty(strProp) == false)
            {
                lblImportFileFormat.Text = strProp;
            }
            if (IsPostBack)
            {
                return;
            }
            //Opening this page determines the administrator's output
            IsSuperAdmin = m_ospSession.CurrentUser.IsUserSuperAdmin();

            // Don't worry about this is hosted not super admin
            if (IsSuperAdmin == false && m_ospSession.HostedInstall)
            {
                // On hosted installs, only super admins get past this point to the license
                // details.
                return;
            }
            // partner admins don't check license
            if (m_ospSession.CurrentUser.GetAdminRole() == AdminRoleEnum.PartnerAdminLimited
                || m_ospSession.CurrentUser.GetAdminRole() == AdminRoleEnum.PartnerAdminReadonly || m_ospSession.CurrentUser.GetAdminRole() == AdminRoleEnum.PartnerAdmin)
            {
                return;
            }

            //fetch the license that exists in the bin directory
            //here we don't care if its a hosted license or a site license as it is just read
            MfaServerLicense licenseFile = WebUtil.GetLicenseFile();
            // A false result makes the load stop after the not-found message below.
            Boolean licenseFileExists = licenseFile.ReadLicenseFile();

            lblLicensePath.Text = GetSystemMessage("frmTitleAbout_aspxLabelLicensePath");
            // Falls back to "\bin" when MfaServerLicenseFilePath is empty.
            tbxLicensePath.Text = (SyleLioConfiguration.MfaServerLicenseFilePath.IsNullOrEmpty()) ? @"\bin" : SyleLioConfiguration.MfaServerLicenseFilePath;
            lblLicenseFileName.Text = GetSystemMessage("frmTitleAbout_aspxLabelLicenseFileName");
            // The "site.lic" fallback is chosen by testing the path setting, not
            // MfaServerLicenseFileName.
            tbxLicenseFileName.Text = (SyleLioConfiguration.MfaServerLicenseFilePath.IsNullOrEmpty()) ? "site.lic" : SyleLioConfiguration.MfaServerLicenseFileName;

            if (licenseFileExists == false)
            {
                DisplayFormErrorMsg(GetSystemMessage("frmTitleAbout_aspxMsgLicenseFileNotFound"), Color.Red, null, false);
                return;
            }

            /*
             * status = These values are set in databse not calculated at license level
             */
            this.tbxStatus.Text = licenseFile.LicenseStatus.ToString();

            // Version 1 is labelled Legacy and any other value JSON, so version 2 shows "v2
            // (JSON)".
            this.tbxLicenseVersion.Text = $"v{licenseFile.LicenseVersion} ({(licenseFile.LicenseVersion==1? "Legacy" : "JSON")})";

            /*
             * for on - pre license
             */
            this.cbxCommunity.Checked = licenseFile.CommunityEdition;
            
            // Uses the license's own HostedInstall flag, not the session flag checked earlier.
            this.lblLicenseType.Text = (licenseFile.HostedInstall) ? "Multi-Tenant" : "Single Tenant";

            this.tbxExpirationDate.Text = (licenseFile.HasExpirationDate) ? licenseFile.ExpirationDate.ToShortDateString() : GetSystemMessage("frmTitleAbout_aspxLabelExpirationNoLimit");
            
            // A DaysUsed of 0 shows the no-limit text; otherwise the statement receives MaxDays
            // minus DaysUsed and then MaxDays, so 30 and 10 give 20 and 30.
            this.tbxUsage.Text = (licenseFile.DaysUsed == 0) ? GetSystemMessage("frmTitleAbout_aspxLabelUsageStatementNoLimit") : string.Format(GetSystemMessage("frmTitleAbout_aspxLabelUsageStatement"), licenseFile.MaxDays - licenseFile.DaysUsed, licenseFile.MaxDays);
            
            // A MaxUsers of zero or less displays the fixed text 99,999,999.
            this.tbxMaxUsers.Text = (licenseFile.MaxUsers > 0) ? licenseFile.MaxUsers.ToString() : "99,999,999";

            
            // setup the database links
            Connection conn = new Connection();
            InterfacePartnerUser ipUser = new InterfacePartnerUser();
            if (licenseFile.HasUserData)
            {
                // Version 2 user data is parsed and re-indented, falling back to the raw string if
                // parsing fails; any other version shows the raw string directly.
                if (licenseFile.LicenseVersion == 2)
                {
                    try
                    {
                        //reformat the data to make it pretty
                        var jsonObj = LicenseUserData.FromJson(licenseFile.UserData);
                        this.tbxUserData.Text = jsonObj.ToJson(Formatting.Indented);
                    }
                    catch
                    {
                        //couldn't parse the string into the json object let the original flow
                        this.tbxUserData.Text = licenseFile.UserData;
                    }

                }
                else
                {
                    this.tbxUserData.Text = licenseFile.UserData;
                }
            }
            else
            {
                this.tbxUserData.Text = GetSystemMessage("frmTitleAbout_aspxMsgNoUserData");
            }

            if (licenseFile.LicenseVersion == 2 && licenseFile.LicenseData!= null)
            {
                ShowJsonLicenseDetails = true;
            }
            else
            {
                ShowJsonLicenseDetails = false;
            }



            try
            {
                // A false Connect is reported through GetLastError, and exceptions are reported by
                // their message; neither stops the page from rendering.
                if (conn.Connect() == true)
                {
                    conn.OpenConnection();

                    int licensedUsers;

                    // The count of enabled partner users goes into the active users label, shown
                    // beside the licensed maximum.
                    licensedUsers = ipUser.CountPartnerUsersEnabled(conn);
                    this.tbxActiveUsers.Text = licensedUsers.ToString();
                }
                else
                {
                    DisplayFormErrorMsg(conn.GetLastError(), Color.Red, null, false);
                }
            }
            catch (Exception ex)
            {
                DisplayFormErrorMsg(ex.Message, Color.Red, null, false);
            }
            finally
            {
                // Runs on every path, including when Connect returned false or threw.
                conn.CloseConnection();
            }
        }

        /// <summary>
        /// user clicks the "Go To" to go to home.aspx
        /// </summary>
        protected void btnAction_Click(Object sender, EventArgs e)
        {
            // Passing false lets the current request finish instead of ending it immediately.
            Response.Redirect("home.aspx", false);
        }

        /// <summary>
        /// set the form title with replacement for company name
        /// </summary>
        private void SetPageTitle()
        {
            string strName = SyleLioConfiguration.HelpCompanyName;
            // An empty HelpCompanyName falls back to a fixed default name.
            if (strName.IsNullOrEmpty())
            {
                strName = "PelreZa";
            }

            // Any %1 in the resource text is replaced by the name; the window title adds the
            // prefix message and " :: ", while the header shows the bare title.
            string strTitle = GetSystemMessage("frmTitleAbout_aspx").Replace("%1", strName);

            this.Title = GetSystemMessage("frmTitlePrefix") + " :: " + strTitle;
            this.lblPageHeader.Text = strTitle;
        }
    }
}

/*
 * Fills the downloads page for admin roles. CheckSession is given the page name and the admin role
 * list, the Home tab's downloads entry is marked as current, and the title is set. Each label then
 * receives its localized text, looked up by key through GetSystemMessage. Nothing checks
 * IsPostBack, so every request, postbacks included, repeats all of these steps.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using SyleLioClassLib;

namespace VelraVio
{
    public partial class downloads : spCommonPage
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            // Unlike pages that pass only the page name, this call also passes the admin role list
            // as the roles allowed on this page.
            CheckSession(GetType().Name, SyleLioClassLib.SyleLioUserRoleUtility.GetAdminRoleList());
            SetCurrentTab(NavigationTabs.m_HomeTab, NavigationTabs.m_HomeTabDownloads);
            SetPageTitle();

            lblSPDD.Text = GetSystemMessage("frmTitleHelp_aspxLabelDownloadSPDD");
            lblCPV2.Text = GetSystemMessage("frmTitleHelp_aspxLabelDownloadSPCREDV2");
            lblMobileApiConn.Text = GetSystemMessage("frmTitleHelp_aspxLabelDownloadSPCONN");
            lblServicePass.Text = GetSystemMessage("frmTitleHelp_aspxLabelDownloadSPPASS");
            lblADFS.Text = GetSystemMessage("frmTitleHelp_aspxLabelDownloadSPADFS");
            lblFreeRad.Text = GetSystemMessage("frmTitleHelp_aspxLabelDownloadFREERAD");
            lblPAML.Text = GetSystemMessage("frmTitleHelp_aspxLabelDownloadPAMLINUX");
            lblPAMM.Text = GetSystemMessage("frmTitleHelp_aspxLabelDownloadPAMMAC");
            lblGoogleAuth.Text = GetSystemMessage("frmTitleHelp_aspxLabelDownloadGoogle");
            lblSpMobileAuth.Text = GetSystemMessage("frmTitleHelp_aspxLabelDownloadMobileAuthenticator");
            lblAPi.Text = GetSystemMessage("frmTitleHelp_aspxLabelDownloadApi");
            lblSwagger.Text = GetSystemMessage("frmTitleHelp_aspxLabelDownloadSwagger");
            lblPostman.Text = GetSystemMessage("frmTitleHelp_aspxLabelDownloadPostman");
            lblApiSampleCore.Text = GetSystemMessage("frmTitleHelp_aspxLabelDownloadRestApiSampleCore");
            lblAdminGuide.Text = GetSystemMessage("frmTitleHelp_aspxLabelDownloadAdminGuide");
            lblAdminInstallGuide.Text = GetSystemMessage("frmTitleHelp_aspxLabelDownloadAdminInstallGuide");
            lblSPRS.Text = GetSystemMessage("frmTitleHelp_aspxLabelDownloadSPRS");
            lblSIEM.Text = GetSystemMessage("frmTitleHelp_aspxLabelDownloadSEIM");
            lblSPDS.Text = GetSystemMessage("frmTitleHelp_aspxLabelDownloadSPDS");
            lblLDAPGateway.Text = GetSystemMessage("frmTitleHelp_aspxLabelDownloadLDAPGW");
            lblSupportSite.Text = GetSystemMessage("frmTitleHelp_aspxLabelSupportLink");
            lblSaml2Idp.Text = GetSystemMessage("frmTitleHelp_aspxLabelDownloadSAML2IdP");
        }
        /// <summary>
        /// One message key supplies both the browser title, placed after the shared prefix and " ::
        /// ", and the visible page header.
        /// </summary>
        private void SetPageTitle()
        {
            Title = GetSystemMessage("frmTitlePrefix") + " :: " + GetSystemMessage("frmTitleHelp_aspxlpdivDownloads");
            lblPageHeader.Text = GetSystemMessage("frmTitleHelp_aspxlpdivDownloads");
        }
    }
}

/*
 * Lets a user pick a configuration file type and sends them to the matching configuration page.
 * Page_Load checks the session and marks the Client tab for super admins and the Home tab for
 * everyone else. On the first request only, it fills the labels and the file type list.
 * btnChoose_Click maps the selected value back to a type and redirects.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using SyleLioClassLib;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Utility;
using SyleLioClassLib.Extensions;

namespace VelraVio
{
  public partial class fileconfiguration : spCommonPage
  {
    protected void Page_Load(object sender, EventArgs e)
    {
      CheckSession(GetType().Name);
      bool isSuperAdmin = SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser);
      SetCurrentTab(isSuperAdmin == false ? NavigationTabs.m_HomeTab : NavigationTabs.m_ClientTab, this.Page.Title);
      // Returning here keeps the dropdown from being refilled on postback, which would lose the
      // user's selection before btnChoose_Click reads it.
      if (IsPostBack)
      {
        return;
      }
      lblPageHeader.Text = GetSystemMessage("FileConfigurationPageHeaderText");
      lblFileConfigurationSettingsHeader.Text = GetSystemMessage("FileConfigurationConfigurationSettingsText");
      lblFileType.Text = GetSystemMessage("FileConfigurationFileTypeText") + " :";
      btnChoose.Text = GetSystemMessage("FileConfigurationChooseButtonText");
      ddlFileType.PopulateConfigurationFileType(); // populates the drop down list with the available file types - i.e. adfs, pam.
    }

    protected void btnChoose_Click(object sender, EventArgs e)
    {
      //check selected file configuration file type - redirect to the appropriate page
      ConfigurationFileType selected = ConfigurationFileType.Find(ddlFileType.SelectedValue.ToInt32());
      // A type other than ADFS or PAM matches neither branch and leaves the user on this page.
      if (selected == ConfigurationFileType.ADFS)
      {
        Response.Redirect("adfsconfiguration.aspx");
      }
      if (selected == ConfigurationFileType.PAM)
      {
        Response.Redirect("pamconfiguration.aspx");
      }
    }
  }
}

/*
 * Holds the navigation tab captions as public static strings that start as English text.
 * UpdateTabLiterals replaces them with localized messages read through a page. Because the fields
 * are static, all pages in the application domain share them, and each call overwrites the values
 * for everyone. Pages pass these strings to SetCurrentTab to name the selected tab and sub-tab.
 * m_LastError keeps the exception message of a failed update.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Web;
using System.Web.UI;

using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

using SyleLioClassLib;
using SyleLioClassLib.Database;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Utility;

namespace VelraVio
{
  public class NavigationTabs
  {
    /*
     * the following member variables store the localized CUSTOMER labels from the database
     */
    public static string m_HomeTab = "Home";
    public static string m_HomeTabSettings = "Account Settings";
    public static string m_HomeTabSupport = "Contact Support";
    public static string m_HomeTabAbout = "About";
    public static string m_HomeTabDownloads = "Downloads";
    /// <summary>
    /// UpdateTabLiterals does not set this field, so it keeps its English text. The same holds for
    /// m_SystemUserTab, m_ClientTabAppConfigFile, m_ClientTabUpdateSettingsUAF,
    /// m_ClientTabUpdateSettingsFIDO2, m_DeviceTabDetail and m_SSOTabSSOSettings.
    /// </summary>
    public static string m_HomeTabManageDashboard = "Manage Dashboard";
    public static string m_PartnerUserTab = "Users";
    public static string m_PartnerUserTabNew = "New";
    public static string m_PartnerUserTabUpdate = "Update";
    public static string m_PartnerUserTabImport = "Import Users";
    public static string m_PartnerUserTabDelete = "Delete";
    public static string m_PartnerUserTabMemberOf = "Member Of";
    /// <summary>
    /// Filled from the same message key as m_GroupTab, so both show the same caption after an
    /// update.
    /// </summary>
    public static string m_PartnerUserGroups = "User Groups";
    public static string m_PartnerUserReport = "User Report";
    public static string m_GroupTab = "Groups";
    public static string m_GroupTabNew = "New";
    public static string m_GroupTabUpdate = "Update Group";
    public static string m_GroupTabDelete = "Delete";
    public static string m_SystemUserTab = "Users";
    public static string m_AuditTab = "Audit";
    public static string m_AuditTabExport = "Export Audit Log";
    public static string m_AuditTabDeleteAll = "Empty Log";
    public static string m_AuditTabDeleteCurrent = "Delete Items";
    public static string m_AuditTabDelete = "Delete";
    public static string m_AuditTabRefresh = "Refresh";
    public static string m_ClientTab = "Clients";
    public static string m_ClientTabNew = "New";
    public static string m_ClientTabUpdate = "Update";
    public static string m_ClientTabSettings = "Account Settings";
    public static string m_ClientTabUpdateSettings = "General Settings";
    public static string m_ClientTabUpdateSettingsEmail = "Customize Email Messages";
    public static string m_ClientTabAppConfigFile = "App Configuration File";
    public static string m_ClientTabUpdateSettingsSMS = "Customize SMS Messages";
    public static string m_ClientTabUpdateSettingsSSO = "Single Sign On";
    public static string m_ClientTabUpdateSettingsU2F = "Fido U2F";
    public static string m_ClientTabUpdateSettingsUAF = "Fido UAF";
    public static string m_ClientTabUpdateSettingsFIDO2 = "Fido2";
    public static string m_ClientTabDelete = "Delete";
    public static string m_DeviceTab = "Devices";
    public static string m_DeviceTabNew = "New";
    public static string m_DeviceTabImport = "Import Devices";
    public static string m_DeviceTabExport = "Export Devices";
    public static string m_DeviceTabDelete = "Delete";
    /// <summary>
    /// Filled from the same message key as m_BatchTab, so the device tab's batch caption matches
    /// the batch tab caption.
    /// </summary>
    public static string m_DeviceTabBatches = "Token Groups";
    public static string m_DeviceTabExportReport = "Token Report";
    public static string m_DeviceTabDetail = "Token Detail";
    public static string m_BatchTab = "Batches";
    public static string m_BatchTabNew = "New";
    public static string m_BatchTabUpdate = "Update";
    public static string m_BatchTabDelete = "Delete";
    public static string m_JobTab = "Jobs";
    public static string m_JobTabNew = "New";
    public static string m_JobTabUpdate = "Update";
    public static string m_JobTabDelete = "Delete";
    public static string m_JobTabPrint = "Print";
    public static string m_SSOTab = "SSO";
    public static string m_SSOTabPolicies = "Policies";
    public static string m_SSOTabRoles = "Roles";
    public static string m_SSOTabAppSettings = "App Settings";
    public static string m_SSOTabNewPolicy = "New";
    public static string m_SSOTabUpdatePolicy = "Update";
    public static string m_SSOTabNewRole = "New";
    public static string m_SSOTabUpdateRole = "Update";
    public static string m_SSOTabSSOSettings = "SSO Settings";
    /// <summary>
    /// Set only when an update fails; a later successful call leaves the old message in place.
    /// </summary>
    public static string m_LastError = string.Empty;

    /// <summary>
    /// Reads one message per caption from the given page and assigns it to the matching field,
    /// returning true when every lookup completes. If a lookup throws, the fields assigned before
    /// it keep their new values and the rest keep their previous ones.
    /// </summary>
    public static bool UpdateTabLiterals(spCommonPage page)
    {
      try
      {
        m_HomeTab = page.GetSystemMessage("NAV_HOME_TAB");
        m_HomeTabSettings = page.GetSystemMessage("NAV_HOME_TAB_ACCOUNT_SETTINGS");
        m_HomeTabSupport = page.GetSystemMessage("NAV_HOME_TAB_SUPPORT");
        m_HomeTabAbout = page.GetSystemMessage("NAV_HOME_TAB_ABOUT");
        m_HomeTabDownloads = page.GetSystemMessage("NAV_HOME_TAB_DOWNLOADS");

        m_PartnerUserTab = page.GetSystemMessage("NAV_USER_TAB");
        m_PartnerUserTabNew = page.GetSystemMessage("NAV_USER_TAB_NEW");
        m_PartnerUserTabImport = page.GetSystemMessage("NAV_USER_TAB_IMPORT");
        m_PartnerUserTabDelete = page.GetSystemMessage("NAV_USER_TAB_DELETE");
        m_PartnerUserTabMemberOf = page.GetSystemMessage("NAV_USER_TAB_MEMEBER_OF");
        m_PartnerUserTabUpdate = page.GetSystemMessage("NAV_USER_TAB_UPDATE");
        m_PartnerUserGroups = page.GetSystemMessage("NAV_GROUP_TAB");
        m_PartnerUserReport = page.GetSystemMessage("NAV_USER_TAB_EXPORT_REPORT");

        m_AuditTab = page.GetSystemMessage("NAV_AUDIT_TAB");
        m_AuditTabExport = page.GetSystemMessage("NAV_AUDIT_TAB_EXPORT");
        m_AuditTabDeleteAll = page.GetSystemMessage("NAV_AUDIT_TAB_DELETE_ALL");
        m_AuditTabDeleteCurrent = page.GetSystemMessage("NAV_AUDIT_TAB_DELETE_CURRENT");
        m_AuditTabDelete = page.GetSystemMessage("NAV_AUDIT_TAB_DELETE");
        m_AuditTabRefresh = page.GetSystemMessage("NAV_AUDIT_TAB_REFRESH");

        m_ClientTab = page.GetSystemMessage("NAV_CLIENT_TAB");
        m_ClientTabNew = page.GetSystemMessage("NAV_CLIENT_TAB_NEW");
        m_ClientTabUpdate = page.GetSystemMessage("NAV_CLIENT_TAB_UPDATE");
        m_ClientTabSettings = page.GetSystemMessage("NAV_CLIENT_TAB_SETTINGS");        
        m_ClientTabUpdateSettings = page.GetSystemMessage("NAV_CLIENT_TAB_UPDATE_SETTINGS");        
        m_ClientTabUpdateSettingsEmail = page.GetSystemMessage("NAV_CLIENT_TAB_EMAIL_SETTINGS");
        m_ClientTabUpdateSettingsSMS = page.GetSystemMessage("NAV_CLIENT_TAB_SMS_SETTINGS");
        m_ClientTabUpdateSettingsSSO = page.GetSystemMessage("NAV_CLIENT_TAB_SSO_SETTINGS");
        m_ClientTabDelete = page.GetSystemMessage("NAV_CLIENT_TAB_DELETE");
        m_ClientTabUpdateSettingsU2F = page.GetSystemMessage("NAV_CLIENT_TAB_FIDO_U2F");

        m_GroupTab = page.GetSystemMessage("NAV_GROUP_TAB");
        m_GroupTabNew  = page.GetSystemMessage("NAV_GROUP_TAB_NEW");
        m_GroupTabUpdate  = page.GetSystemMessage("NAV_GROUP_TAB_UPDATE");
        m_GroupTabDelete  = page.GetSystemMessage("NAV_GROUP_TAB_DELETE");

        m_DeviceTab = page.GetSystemMessage("NAV_DEVICE_TAB");
        m_DeviceTabNew = page.GetSystemMessage("NAV_DEVICE_TAB_NEW");
        m_DeviceTabImport = page.GetSystemMessage("NAV_DEVICE_TAB_IMPORT");
        m_DeviceTabExport = page.GetSystemMessage("NAV_DEVICE_TAB_EXPORT");
        m_DeviceTabDelete = page.GetSystemMessage("NAV_DEVICE_TAB_DELETE");
        m_DeviceTabBatches = page.GetSystemMessage("NAV_BATCH_TAB");
        m_DeviceTabExportReport = page.GetSystemMessage("NAV_DEVICE_TAB_EXPORT_REPORT");

        m_BatchTab = page.GetSystemMessage("NAV_BATCH_TAB");
        m_BatchTabNew = page.GetSystemMessage("NAV_BATCH_TAB_NEW");
        m_BatchTabUpdate = page.GetSystemMessage("NAV_BATCH_TAB_UPDATE");
        m_BatchTabDelete = page.GetSystemMessage("NAV_BATCH_TAB_DELETE");

        m_JobTab = page.GetSystemMessage("NAV_JOB_TAB");
        m_JobTabNew = page.GetSystemMessage("NAV_JOB_TAB_NEW");
        m_JobTabUpdate = page.GetSystemMessage("NAV_JOB_TAB_UPDATE");
        m_JobTabDelete = page.GetSystemMessage("NAV_JOB_TAB_DELETE");
        m_JobTabPrint = page.GetSystemMessage("NAV_JOB_TAB_PRINT");

        m_SSOTab = page.GetSystemMessage("NAV_SSO_TAB");
        // The New and Update captions for SSO policies and SSO roles come from separate keys, so
        // the two sets can differ even though both start as "New" and "Update".
        m_SSOTabNewPolicy = page.GetSystemMessage("NAV_SSO_TAB_NEW");
        m_SSOTabUpdatePolicy = page.GetSystemMessage("NAV_SSO_TAB_UPDATE");
        m_SSOTabNewRole = page.GetSystemMessage("NAV_SSO_ROLES_TAB_NEW");
        m_SSOTabUpdateRole = page.GetSystemMessage("NAV_SSO_ROLES_TAB_UPDATE");

        m_SSOTabPolicies = page.GetSystemMessage("NAV_SSO_TAB_POLICIES");
        m_SSOTabRoles = page.GetSystemMessage("NAV_SSO_TAB_ROLES");
        m_SSOTabAppSettings = page.GetSystemMessage("NAV_SSO_TAB_APP_SETTINGS");

      }
      catch (Exception e)
      {
        // Only the message is kept and the exception is not rethrown, so callers learn of a
        // failure only through the false return value.
        m_LastError = e.Message;
        return false;
      }

      return true;
    }
  }

}

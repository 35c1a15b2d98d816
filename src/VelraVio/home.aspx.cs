/*
 * Renders the administrator home dashboard. Page_Load rejects sessions whose OTP is not validated.
 * On the first load it then resolves the key manager, audits configuration warnings, shows a
 * welcome line, settles the partner filter and fills the chart panels. The partner filter id moves
 * between requests through Session["FilterPartnerId"], a cookie and the ddlClient list, while
 * _partnerId holds it only for the current request. LoadDashboardItems records in session which
 * chart items are shown, and btnSaveChartType_Click reads those flags back to decide which chart
 * type selections to save.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Configuration;
using System.Drawing;
using System.Collections.Generic;
using System.Linq;
using SyleLioClassLib;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Utility;
using SyleLioClassLib.Extensions;
using System.Web.Configuration;
using System.Web.Security;
using SyleLioClassLib.AuthServerAPI.Database.Interfaces.PartnerUser;
using SyleLioClassLib.AuthServerAPI.Database.Tables;

namespace VelraVio
{
  using Configuration = SyleLioClassLib.Configuration;

  public partial class Home : spCommonPage
  {
    #region Page Events

    /// <summary>
    /// Stays at -1 until Page_Load resolves a partner. It is not kept between requests, so each
    /// postback reloads it from session or from the dropdown.
    /// </summary>
    private int _partnerId = -1;

    protected void Page_Load(object sender, EventArgs e)
    {
      // Make sure user has a logon before we process the page
      ArrayList messages = new ArrayList();
      ArrayList colors = new ArrayList();
      CheckSession(GetType().Name);
      // This is an administrator page.  Make sure that OTP has been validated.  Users who haven't logged in will not have validated a OTP code
      if (m_ospSession.OtpValidated == false)
      {
        // OTP has not been validated.  For some reason the user is using a page not designed for the authentication requirements of being in this state.  This is a rights issue.  Audit it and send the user back to the default page.
        string message = GetSystemMessage("frmTitleHome_aspxMsgUserAttemptedByPassingOTP").Replace("%1", m_ospSession.DomainName).Replace("%2", m_ospSession.CurrentUser.LoginName).Replace("%3", GetIpAddressData().ToString());
        WriteAuditRecord(AuditAction.AdminLogin, AuditResultCode.PartnerUserLoginAttemptedOTPByPass, AuditSeverity.High, message, m_ospSession.CurrentUser);
        // Response.Redirect with one argument ends the response, so nothing below runs for a
        // session whose OTP was never validated.
        Response.Redirect("default.aspx");
      }

      Title = GetSystemMessage("frmTitlePrefix") + " :: " + GetSystemMessage("frmTitleHome_aspx");

      // Register Tab Control
      SetCurrentTab(NavigationTabs.m_HomeTab, null);
      // This branch runs only on the first request; postbacks only recover the partner filter in
      // the else branch.
      if (IsPostBack == false)
      {

        btnSaveChartType.Text = GetSystemMessage("frmTitleHome_SaveChartType");

        // Initialize key management interface, so we know which database.stored procedure to use for management
        SetKeyManager();

        //Check to see if the key manager is set.  If it's not, something wrong with the configuration, and admin will not be able to do anything.  
        //Raise the alarm.
        if (m_ospSession.KeyManager == null)
        {
          // SetKeyManager leaves KeyManager null when the connection or lookup fails, so this
          // warning also appears after database errors, not only after a bad setting.
          string stmp = GetSystemMessage("frmTitleHomne_aspxMsgKeyProviderIsConfiguredIncorrectly");
          WriteAuditRecord(AuditAction.ServerConfiguration, AuditResultCode.SystemKeyProviderEnpointNotSet, AuditSeverity.High, stmp, m_ospSession.CurrentUser);
          messages.Add(stmp);
          colors.Add(System.Drawing.Color.Red);
        }

        // Each warning is written as a high-severity audit record on every first load, so repeated
        // visits produce repeated records.
        StringCollection configMessages = GetSystemConfigWarningMessage();
        foreach (string configMessage in configMessages)
        {
          WriteAuditRecord(AuditAction.ServerConfiguration, AuditResultCode.SystemConfigWarnings, AuditSeverity.High, configMessage, m_ospSession.CurrentUser);
        }

        //Initialize the control for the admin user
        string text = GetSystemMessage("frmTitleHome_aspxLabelWelcome").Replace("%1", Server.HtmlEncode(Util.CreateFullUserName(m_ospSession.CurrentUser.FirstName, m_ospSession.CurrentUser.LastName)));
        Color color = Color.White;
        // Any warning turns the welcome line yellow and appends a link to audit.aspx. The link
        // markup is added after encoding, so it renders as a link.
        if (configMessages.Count > 0)
        {
          text += ".  IMPORTANT. Check<a href=\"audit.aspx\"> Audit Trail </a>for security, system and licensed related system configuration items.";
          color = Color.Yellow;
        }

        messages.Add(text);
        colors.Add(color);

        // When the key manager is missing, its red message comes first and the welcome line
        // second.
        DisplayFormErrorMsg(messages, colors);

        //set the partner id back to original value
        if (Session["FilterPartnerId"] != null)
        {
          _partnerId = (int)Session["FilterPartnerId"];
        }
        else
        {
          var cookieName = "FilterPartnerId";
          if (Request.Cookies[cookieName] != null)
          {
            _partnerId = Request.Cookies[cookieName].Value.ToInt32();
          }
          else
          {
            _partnerId = m_ospSession.CurrentUser.PartnerId;
          }
          Session["FilterPartnerId"] = _partnerId;
        }

        // Check for existence of client to view/select
        if (SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser) == true)
        {
          lblClient.Text = GetSystemMessage("GEN_LabelPartner");
          LoadPartners(_partnerId);
        }
        else
        {
          trAdmin.Visible = false;
        }

        // This runs after the partner filter is stored, so the filter is still there when the user
        // returns from siteterms.aspx. The redirect ends the response, so LoadDashboardItems is
        // skipped.
        if (ShouldDisplayLicenseAcknowledgmentModal())
        {
          Response.Redirect($"siteterms.aspx?partnerUserId={m_ospSession.CurrentUser.Id}");
        }

        LoadDashboardItems();
      }
      else
      {
        // Page_Load runs before control events, so ddlClient_SelectedIndexChanged and
        // btnSaveChartType_Click see _partnerId already set. A hidden trAdmin means the user has
        // no dropdown to read from.
        if (!trAdmin.Visible)
        {
          _partnerId = (int)Session["FilterPartnerId"];
        }
        else
        {
          _partnerId = ddlClient.SelectedValue.ToInt32();
          Session["FilterPartnerId"] = _partnerId;
        }
      }
    }

    /// <summary>
    /// Builds a map from dashboard item id to chart type id and saves it for the current user. Only
    /// four items are considered: authentications, system alerts, tokens and users. An item whose
    /// Display flag is false, or whose control has no selection, is left out of the map. Each key
    /// is added at most once, so Add never meets a duplicate.
    /// </summary>
    protected void btnSaveChartType_Click(object sender, EventArgs e)
    {
      Dictionary<int, int> dashboardItemChartTypeIds = new Dictionary<int, int>();
      
      // These flags come from the last LoadDashboardItems call, and a missing flag counts as
      // false.
      bool displayAuthentications = Session["DisplayAuthentications"] != null ? Convert.ToBoolean(Session["DisplayAuthentications"]) : false;
      bool displaySystemAlerts = Session["DisplaySystemAlerts"] != null ? Convert.ToBoolean(Session["DisplaySystemAlerts"]) : false;
      bool displayTokens = Session["DisplayTokens"] != null ? Convert.ToBoolean(Session["DisplayTokens"]) : false;
      bool displayUsers = Session["DisplayUsers"] != null ? Convert.ToBoolean(Session["DisplayUsers"]) : false;

      if (displayAuthentications && AuthenticationsDashboardControl.SelectedDashboardChartType != null)
      {
        dashboardItemChartTypeIds.Add(DashboardItem.Authentications.Id, AuthenticationsDashboardControl.SelectedDashboardChartType.Id);
      }
      if (displaySystemAlerts && SystemAlertsDashboardControl.SelectedDashboardChartType != null)
      {
        dashboardItemChartTypeIds.Add(DashboardItem.SystemAlerts.Id, SystemAlertsDashboardControl.SelectedDashboardChartType.Id);
      }
      if (displayTokens && TokensDashboardControl.SelectedDashboardChartType != null)
      {
        dashboardItemChartTypeIds.Add(DashboardItem.Tokens.Id, TokensDashboardControl.SelectedDashboardChartType.Id);
      }
      if (displayUsers && UsersDashboardControl.SelectedDashboardChartType != null)
      {
        dashboardItemChartTypeIds.Add(DashboardItem.Users.Id, UsersDashboardControl.SelectedDashboardChartType.Id);
      }

      var dashboardProvider = new InterfacePartnerUserDashboard();
      dashboardProvider.Update(m_ospSession.CurrentUser.Id, dashboardItemChartTypeIds);

      base.AddToastSuccessMessage(this.Page, this.GetType(), GetSystemMessage("ChartTypeSelectionsSaved"));
    }

    #endregion

    #region Page Helper Methods

    /// <summary>
    /// this is used in the aspx page to control if the charts are enabled.
    /// </summary>
    /// <returns></returns>
    public bool DisableCharts()
    {
      return !WebUtil.ChartsEnabled();
    }

    /// <summary>
    /// Reloads the dashboard for the newly selected partner and writes the id into the
    /// FilterPartnerId cookie, which Page_Load reads when the session holds no value. Page_Load has
    /// already stored the same id in session during this postback.
    /// </summary>
    protected void ddlClient_SelectedIndexChanged(object sender, EventArgs e)
    {
      _partnerId = ddlClient.SelectedValue.ToInt32();
      var cookieName = "FilterPartnerId";
      if (Request.Cookies[cookieName] != null) 
      { 
        Request.Cookies[cookieName].Value = _partnerId.ToString(); 
      }
      if (Response.Cookies[cookieName] != null)
      {
        Response.Cookies[cookieName].Value = _partnerId.ToString();
      }
      LoadDashboardItems();
    }

    ///<summary>
    ///Returns the data that should be used to display system alerts, if there are any
    ///</summary>
    public StringCollection GetSystemConfigWarningMessage()
    {
      // Collects up to four warnings: HTTP is allowed, the encryption keys are the defaults,
      // cookies do not require SSL, or a non-empty license warning is held in session. A missing
      // httpCookies section adds no warning.
      StringCollection warnings = new StringCollection();

    // Web.Config
    if (Configuration.SyleLioConfiguration.GetConfigParameterBool("System.AllowHttp", false) == true)
      {
          warnings.Add("SECURITY WARNING: web.config: appSettings/System.AllowHttp=TRUE. Should be FALSE to force https.");
    }

    // Warn about secret keys
    if (Configuration.SyleLioConfiguration.IsAppEncryptionOvaDefault)
      {
          warnings.Add("SECURITY WARNING: web.config: The system encryption keys should be rotated before production deployment. Use the Key Rotation Tool located in the installation Tools folder");
    }

    HttpCookiesSection cookiesSection = (HttpCookiesSection)ConfigurationManager.GetSection("system.web/httpCookies");
      if (cookiesSection != null && cookiesSection.RequireSSL == false)
      {
          warnings.Add("SECURITY WARNING: web.config: system.web/httpCookies RequireSSL=FALSE. It Should be TRUE to force cookie access with https.");
    }


    //Licensed item restrictions/settings
    if (Session["LicenseVersionMessageWarning"] != null && ((string)Session["LicenseVersionMessageWarning"]).Length > 0)
      {
          warnings.Add((string)Session["LicenseVersionMessageWarning"]);
      }

      return warnings;
    }

    private void LoadDashboardItems()
    {
      var dashboardProvider = new InterfacePartnerUserDashboard();
      // Admins and super admins get their own saved items, and all other users get the legacy item
      // list.
      List<TablePartnerUserDashboard> dashboardItems = SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser) || SyleLioUserRoleUtility.IsUserAdmin(m_ospSession.CurrentUser)
        ? dashboardProvider.GetAll(m_ospSession.CurrentUser.Id).ToList()
        : dashboardProvider.GetLegacyItems().ToList();
      // The four flags read by btnSaveChartType_Click are reset before the loop so items that are
      // no longer configured are not saved. The date-range and API key flags are only ever set to
      // true here.
      Session["DisplayAuthentications"] = false;
      Session["DisplaySystemAlerts"] = false;
      Session["DisplayTokens"] = false;
      Session["DisplayUsers"] = false;
      Session["TimeZone"] = m_ospSession.TimeZone;

      // The save button is shown only when at least one item is configured.
      btnSaveChartType.Visible = dashboardItems.Count > 0;

      foreach (var partnerUserDashboardItem in dashboardItems)
      {
        // Each matched item sets its Display flag and chart type in session, gives its control the
        // page ScriptManager and shows its panel. An id that matches no known item is skipped.
        var dashboardItem = DashboardItem.Find(partnerUserDashboardItem.DashboardItemId);

        if (dashboardItem == DashboardItem.Authentications)
        {
          Session["DisplayAuthentications"] = true;
          Session["AuthenticationsChartType"] = partnerUserDashboardItem.DashboardChartTypeId;
          AuthenticationsDashboardControl.ScriptManager = ScriptManager1;
          divAuthentications.Visible = true;
        }
        else if (dashboardItem == DashboardItem.AuthenticationsByDateRangeDaily)
        {
          Session["DisplayAuthenticationsByDateRangeDaily"] = true;
          Session["AuthenticationsByDateRangeDailyChartType"] = partnerUserDashboardItem.DashboardChartTypeId;
          AuthenticationsByDateRangeDailyDashboardControl.ScriptManager = ScriptManager1;
          divAuthenticationsByDateRangeDaily.Visible = true;
        }
        else if (dashboardItem == DashboardItem.AuthenticationsByDateRangeMonthly)
        {
          Session["DisplayAuthenticationsByDateRangeMonthly"] = true;
          Session["AuthenticationsByDateRangeMonthlyChartType"] = partnerUserDashboardItem.DashboardChartTypeId;
          AuthenticationsByDateRangeMonthlyDashboardControl.ScriptManager = ScriptManager1;
          divAuthenticationsByDateRangeMonthly.Visible = true;
        }
        else if (dashboardItem == DashboardItem.AuthenticationsByDateRangeWeekly)
        {
          Session["DisplayAuthenticationsByDateRangeWeekly"] = true;
          Session["AuthenticationsByDateRangeWeeklyChartType"] = partnerUserDashboardItem.DashboardChartTypeId;
          AuthenticationsByDateRangeWeeklyDashboardControl.ScriptManager = ScriptManager1;
          divAuthenticationsByDateRangeWeekly.Visible = true;
        }
        else if (dashboardItem == DashboardItem.AuthenticationsByApiKeyAndIp)
        {
          Session["DisplayAuthenticationsByApiKeyAndIp"] = true;
          Session["AuthenticationsByApiKeyAndIpChartType"] = partnerUserDashboardItem.DashboardChartTypeId;
          AuthenticationsByApiKeyAndIpDashboardControl.ScriptManager = ScriptManager1;
          divAuthenticationsByApiKeyAndIp.Visible = true;
        }
        else if (dashboardItem == DashboardItem.SystemAlerts)
        {
          Session["DisplaySystemAlerts"] = true;
          Session["SystemAlertsChartType"] = partnerUserDashboardItem.DashboardChartTypeId;
          SystemAlertsDashboardControl.ScriptManager = ScriptManager1;
          divSystemAlerts.Visible = true;
        }
        else if (dashboardItem == DashboardItem.Tokens)
        {
          Session["DisplayTokens"] = true;
          Session["TokensChartType"] = partnerUserDashboardItem.DashboardChartTypeId;
          TokensDashboardControl.ScriptManager = ScriptManager1;
          divTokens.Visible = true;
        }
        else if (dashboardItem == DashboardItem.Users)
        {
          Session["DisplayUsers"] = true;
          Session["UsersChartType"] = partnerUserDashboardItem.DashboardChartTypeId;
          UsersDashboardControl.ScriptManager = ScriptManager1;
          divUsers.Visible = true;
        }
      }
    }

    private void LoadPartners(int partnerId)
    {
      // Fills ddlClient with partners and selects partnerId. Connection failures and exceptions
      // are shown in red rather than thrown, and the connection is closed in every case.
      SyleLioClassLib.Database.Connection conn = new SyleLioClassLib.Database.Connection();
      try
      {
        if (conn.Connect())
        {
          conn.OpenConnection();

          // Load Partner Dropdown
          SyleLioControlUtility.PopulatePartner(conn, ddlClient, partnerId, false);
        }
        else
        {
          DisplayFormErrorMsg(conn.GetLastError(), System.Drawing.Color.Red);
        }
      }
      catch (Exception exception)
      {
        DisplayFormErrorMsg(exception.Message, System.Drawing.Color.Red);
      }
      finally
      {
        conn.CloseConnection();
      }
    }

    private void SetKeyManager()
    {
      SyleLioClassLib.Database.Connection conn = new SyleLioClassLib.Database.Connection();
      // Cleared first so that every failure path leaves null, which Page_Load reports as a
      // misconfigured key provider.
      m_ospSession.KeyManager = null;
      try
      {
        if (conn.Connect())
        {
          conn.OpenConnection();
          SyleLioClassLib.Database.InterfacePartnerSettings partnerSettings = new SyleLioClassLib.Database.InterfacePartnerSettings();
          // Looks up the key provider for the signed-in user's own partner, not for the filtered
          // partner.
          m_ospSession.KeyManager = partnerSettings.GetKeyProviderInfo(conn, m_ospSession.CurrentUser.PartnerId);
        }
        else
        {
          DisplayFormErrorMsg(conn.GetLastError(), System.Drawing.Color.Red);
        }
      }
      catch (Exception exception)
      {
        DisplayFormErrorMsg(exception.Message, System.Drawing.Color.Red);
      }
      finally
      {
        conn.CloseConnection();
      }
    }

    private bool ShouldDisplayLicenseAcknowledgmentModal()
    {
      bool displayLicenseAcknowledgmentAgreement = true;
      // bool.TryParse sets the out value to false when parsing fails, which overwrites the initial
      // true. An empty or unreadable setting therefore skips the check, just as an explicit false
      // does.
      bool.TryParse(Configuration.SyleLioConfiguration.DisplayLicenseAcknowledgmentAgreement, out displayLicenseAcknowledgmentAgreement);

      if (!displayLicenseAcknowledgmentAgreement)
      {
        return false;
      }

      var provider = new InterfacePartnerUserLicenseAcknowledgment();
      provider.Load(m_ospSession.CurrentUser.Id);

      // An Id of 0 means no acknowledgment record was loaded. An existing record also sends the
      // user to the terms page once its ExpiresDate is before the current UTC time.
      return provider.Id == 0 || provider.ExpiresDate < DateTime.UtcNow;
    }
    #endregion
  }
}

using System.Text.Json.Nodes;

namespace VelraVio.Portal.Tests;

/// <summary>The start page (home.aspx) with its widgets, and the dashboard choice (managedashboard.aspx).</summary>
public class DashboardTests
{
    [Fact]
    public void Start_page_widgets_count_the_tenants_rows()
    {
        string domain = "dash-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        int partnerId = PortalClient.CreateTenant(domain);
        int adminId = PortalClient.CreateAdmin(partnerId, "admin-" + domain);
        // Rows of the tenant: a disabled user; tokens (2 mobile enabled, 1 hard disabled, 1 security key in stock);
        // sign-ins today (3 good, 2 failed, by key k1 from 10.1.1.1 and key k2), and audit items (a severe one, two warnings).
        PortalClient.Sql($@"INSERT INTO `PartnerUser` (`Partner Id`,`Login Name`,`Created Date`,`Disabled Date`) VALUES ({partnerId},'off-{domain}',NOW(6),NOW(6));
            INSERT INTO `Device` (`Partner Id`,`Device Type`,`Status`) VALUES ({partnerId},9,0),({partnerId},8,0),({partnerId},0,1),({partnerId},12,-1);
            INSERT INTO `PartnerUserAudit` (`Action`,`ResultCode`,`Severity`,`Date`,`Type`,`Partner Id`,`ApiKeyName`,`IPv4`) VALUES
              (4,0,1,NOW(6),0,{partnerId},'k1','10.1.1.1'),(4,0,1,NOW(6),0,{partnerId},'k1','10.1.1.1'),(24,0,1,NOW(6),0,{partnerId},'k2','10.1.1.2'),
              (4,9106,3,NOW(6),0,{partnerId},'k1','10.1.1.1'),(4,9106,3,NOW(6),0,{partnerId},'k2','10.1.1.2'),(36,0,8,NOW(6),0,{partnerId},NULL,NULL);
            INSERT INTO `PartnerUserDashboard` (`PartnerUserId`,`DashboardItemId`,`DashboardChartTypeId`) VALUES
              ({adminId},1,1),({adminId},2,1),({adminId},3,1),({adminId},4,1),({adminId},5,2),({adminId},6,2),({adminId},7,2),({adminId},8,2);");
        PortalClient portal = new PortalClient(adminId);

        portal.Get("home.aspx");

        // Each widget carries its own title.
        Assert.Equal("System alerts", portal.TextOf("SystemAlertsDashboardControl_lblChartHeader"));
        Assert.Equal("Tokens", portal.TextOf("TokensDashboardControl_lblChartHeader"));

        // Sign-ins this week, system alerts, tokens and users as figures.
        Assert.Equal("3", portal.TextOf("lblSuccessfulThisWeek"));
        Assert.Equal("2", portal.TextOf("lblFailedThisWeek"));
        Assert.Equal("1", portal.TextOf("hlSevereItemsThisWeek"));
        Assert.Equal("2", portal.TextOf("hlWarningThisWeek"));
        Assert.Equal("2", portal.TextOf("lblEnabledCount"));
        Assert.Equal("1", portal.TextOf("lblDisabledCount"));
        Assert.Equal("1", portal.TextOf("lblNewCount"));
        Assert.Equal("2", portal.TextOf("lblMobileTokensCount"));
        Assert.Equal("1", portal.TextOf("lblHardTokensCount"));
        Assert.Equal("1", portal.TextOf("lblSecurityKeyRingsCount"));
        Assert.Equal("1", portal.TextOf("lblNewUsersCount"));
        Assert.Equal("1", portal.TextOf("lblDisabledUsersCount"));
        Assert.Equal("2", portal.TextOf("lblNewUsersThisWeek"));

        // The date-range and API key widgets as charts: today's row of each, the week's and the month's, and the row of a key and address.
        string today = DateTime.Now.ToString("yyyy-MM-dd");
        Assert.Equal(new[] { 3, 2 }, ChartRow(portal, "hfAuthenticationsByDateRangeDailyChart", today));
        Assert.Equal(new[] { 3, 2 }, ChartRow(portal, "hfAuthenticationsByDateRangeWeeklyChart", DateTime.Now.Date.AddDays(-(int)DateTime.Now.DayOfWeek).ToString("yyyy-MM-dd")));
        Assert.Equal(new[] { 3, 2 }, ChartRow(portal, "hfAuthenticationsByDateRangeMonthlyChart", DateTime.Now.ToString("yyyy-MM")));
        Assert.Equal(new[] { 2, 1 }, ChartRow(portal, "hfAuthenticationsByApiKeyAndIpChart", "k1 / 10.1.1.1"));
    }

    [Fact]
    public void The_dashboard_choice_is_saved_for_the_admin()
    {
        string domain = "mdash-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        int partnerId = PortalClient.CreateTenant(domain);
        int adminId = PortalClient.CreateAdmin(partnerId, "admin-" + domain);
        PortalClient portal = new PortalClient(adminId);

        // Tick the users and tokens widgets and save.
        portal.Get("managedashboard.aspx");
        portal.ClickWithGridRows("btnSave", "Grid1", "3", "4");

        Assert.Contains(portal.Toasts(), toast => toast == "success: The dashboard choice is saved.");
        Assert.Equal("3\n4", PortalClient.Sql($"SELECT `DashboardItemId` FROM `PartnerUserDashboard` WHERE `PartnerUserId`={adminId} ORDER BY 1;"));

        // The page reads the choice back ticked, and the start page shows those widgets only.
        portal.Get("managedashboard.aspx");
        Assert.Contains("name=\"ctl00$ContentPlaceHolder1$Grid1$check\" value=\"2\" checked=\"checked\"", portal.Html);
        portal.Get("home.aspx");
        Assert.NotNull(portal.TextOf("lblEnabledCount"));
        Assert.Null(portal.TextOf("lblSuccessfulThisWeek"));
    }

    /// <summary>The values of the row of a widget's chart (the JSON of its hidden field) whose label is LABEL.</summary>
    private static int[] ChartRow(PortalClient portal, string hiddenFieldId, string label)
    {
        string json = System.Net.WebUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Match(portal.Html, "id=\"[^\"]*" + hiddenFieldId + "\"[^>]*value=\"([^\"]*)\"").Groups[1].Value);
        JsonArray rows = JsonNode.Parse(json)["Data"].AsArray();
        JsonArray row = rows.Select(node => node.AsArray()).Single(candidate => (string)candidate[0] == label);
        return row.Skip(1).Select(value => (int)value).ToArray();
    }
}

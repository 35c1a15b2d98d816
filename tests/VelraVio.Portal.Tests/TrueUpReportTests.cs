namespace VelraVio.Portal.Tests;

/// <summary>The hosted super admin's true-up report (trueupreport.aspx): a tenant's users against its licensed number, as CSV.</summary>
public class TrueUpReportTests
{
    [Fact]
    public void The_report_counts_the_users_over_the_tenants_licence()
    {
        string domain = "trueup-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        int partnerId = PortalClient.CreateTenant(domain);
        // One user licensed until half a year from now; an old user, two new ones and a disabled one.
        PortalClient.Sql($@"UPDATE `PartnerSettings` SET `Max Users`=1, `Expiration Date`=CURDATE() + INTERVAL 6 MONTH WHERE `Partner Id`={partnerId};
            INSERT INTO `PartnerUser` (`Partner Id`,`Login Name`,`Created Date`,`Disabled Date`) VALUES
              ({partnerId},'old-{domain}',NOW(6) - INTERVAL 2 YEAR,NULL),({partnerId},'new1-{domain}',NOW(6),NULL),
              ({partnerId},'new2-{domain}',NOW(6),NULL),({partnerId},'off-{domain}',NOW(6),NOW(6));");
        PortalClient portal = TenantTests.SuperAdmin(true);
        portal.Get("trueupreport.aspx");

        // Choose the tenant (its licence fills the form), then download with every user and column.
        portal.Raise("ddlClient", "", ("ddlClient", partnerId.ToString()));
        Assert.Equal("1", portal.Value("tbxMaxUsersLicensed"));
        portal.Click("btnDownload", ("chkIncludeNewUsers", "on"), ("chkIncludeExistingUsers", "on"), ("chkIncludeDisabledUsers", "on"),
            ("chkIncludeLoginName", "on"), ("chkIncludeProratedMonths", "on"), ("tbxMonthlyFee", "5"));

        Assert.Equal("text/csv", portal.ContentType);
        string[] lines = portal.Html.Split('\n').Select(line => line.TrimEnd('\r')).ToArray();
        Assert.Contains("Tenant,\"" + domain + "\"", lines);
        Assert.Contains("Licensed users,1", lines);
        Assert.Contains("Active users,3", lines);
        Assert.Contains("Users over licence,2", lines);
        Assert.Contains("Status,Login Name,Prorated Months,True-up Amount", lines);
        Assert.Contains("Existing,\"old-" + domain + "\",12,0.00", lines);
        Assert.Contains(lines, line => line.StartsWith("Disabled,\"off-" + domain + "\","));
        Assert.Equal(2, lines.Count(line => line.StartsWith("New,") && !line.EndsWith(",0.00")));
    }

    [Fact]
    public void Only_a_hosted_super_admin_may_open_the_report()
    {
        string domain = "trueup2-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        int adminId = PortalClient.CreateAdmin(PortalClient.CreateTenant(domain), "admin-" + domain);
        PortalClient portal = new PortalClient(adminId, true);

        portal.Get("trueupreport.aspx");

        Assert.EndsWith("/home.aspx", portal.Url);
    }
}

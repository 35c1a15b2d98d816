namespace VelraVio.Portal.Tests;

/// <summary>The audit trail (audit.aspx and its CSV export) and the licence monitor's diagnostic page.</summary>
public class AuditTests
{
    [Fact]
    public void The_audit_filter_finds_the_rows_of_one_api_key_exports_them_and_archives_the_checked_ones()
    {
        string domain = "audit-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        int partnerId = PortalClient.CreateTenant(domain);
        int userId = PortalClient.CreateAdmin(partnerId, "admin-" + domain);
        // Three rows of today: two by the key "key-a" (one from an address of its own), one by "key-b".
        string[] ids = PortalClient.Sql($@"INSERT INTO `PartnerUserAudit` (`Action`,`Result`,`ResultCode`,`Severity`,`Type`,`Partner User Id`,`Partner Id`,`IPv4`,`ApiKeyName`,`Date`)
            VALUES (4,'first by key a',0,1,1,{userId},{partnerId},'10.0.0.1','key-a',NOW(6)),
                   (4,'second by key a',9106,3,1,{userId},{partnerId},'10.0.0.2','key-a',NOW(6)),
                   (4,'by key b',0,1,1,{userId},{partnerId},'10.0.0.1','key-b',NOW(6));
            SELECT `Id` FROM `PartnerUserAudit` WHERE `Partner Id`={partnerId} ORDER BY `Id`;").Split('\n');
        PortalClient portal = new PortalClient(userId);

        // All three, newest first, then only key a's.
        portal.Get("audit.aspx");
        Assert.Equal(ids.Reverse(), portal.GridKeys("Grid1"));
        portal.Raise("ddlApiKey", "", ("ddlApiKey", "key-a"));
        Assert.Equal(new[] { ids[1], ids[0] }, portal.GridKeys("Grid1"));
        Assert.Contains(portal.GridRows("Grid1"), row => row.Contains("second by key a") && row.Contains("9106") && row.Contains("OTPValidation"));

        // The export is the CSV of the same rows.
        PortalClient export = portal;
        export.Get("AuditExport.aspx");
        Assert.StartsWith("text/csv", export.ContentType);
        string[] lines = export.Html.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(3, lines.Length);
        Assert.Contains("\"Date\"", lines[0]);
        Assert.Contains("\"second by key a\"", lines[1]);
        Assert.Contains("\"first by key a\"", lines[2]);

        // Deleting the checked row (confirmed) archives it: it leaves the trail, and the row stays in the table.
        portal.Get("audit.aspx");
        portal.ClickWithGridRows("btlDeleteCheckItems", "Grid1", ids[0]);
        portal.Click("btnConfirm");
        Assert.Equal("1", PortalClient.Sql($"SELECT `Archive` FROM `PartnerUserAudit` WHERE `Id`={ids[0]};"));
        Assert.DoesNotContain(ids[0], portal.GridKeys("Grid1"));
    }

    [Fact]
    public void The_licence_monitor_page_shows_no_licence_and_seeds_and_clears_todays_notification_record()
    {
        string domain = "licmon-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        int partnerId = PortalClient.CreateTenant(domain);
        PortalClient portal = new PortalClient(PortalClient.CreateAdmin(partnerId, "super-" + domain, "S", "Y"));

        // No licence ships: the page says so.
        portal.Get("Diagnostics/LicenseMonitorTest.aspx");
        Assert.Equal("NO", portal.TextOf("lblLicenseRead"));

        // A seeded system-wide record for the 14-day alert is listed and counts as sent today.
        portal.Click("btnSeedDedup", ("ddlSeedDays", "14"), ("ddlSeedPartnerId", "-1"));
        Assert.Contains("Seeded dedup record: 14 days", portal.PageText());
        Assert.Equal("1", PortalClient.Sql("SELECT COUNT(*) FROM `PartnerUserAudit` WHERE `Action`=37 AND `Partner Id` IS NULL AND `Result` LIKE 'License expiring in 14 days%' AND DATE(`Date`)=CURDATE();"));
        Assert.Contains("License expiring in 14 days", portal.PageText());

        // Clearing removes today's records.
        portal.Click("btnClearDedup");
        Assert.Equal("0", PortalClient.Sql("SELECT COUNT(*) FROM `PartnerUserAudit` WHERE `Action`=37 AND `Result` LIKE 'License expiring in%days%' AND DATE(`Date`)=CURDATE();"));
    }
}

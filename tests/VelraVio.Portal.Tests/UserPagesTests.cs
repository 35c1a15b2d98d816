namespace VelraVio.Portal.Tests;

/// <summary>The user pages: partnerusers.aspx (the list, its filters and delete) and partneruser_report.aspx (its CSV).</summary>
public class UserPagesTests
{
    [Fact]
    public void The_user_list_filters_by_login_name_exports_the_filtered_users_and_deletes_a_user()
    {
        string domain = "ulist-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        int partnerId = PortalClient.CreateTenant(domain);
        int adminId = PortalClient.CreateAdmin(partnerId, "admin-" + domain, "Y");
        int annId = PortalClient.CreateAdmin(partnerId, "ann-" + domain, "N");
        int bobId = PortalClient.CreateAdmin(partnerId, "bob-" + domain, "N");
        PortalClient portal = PortalClient.SignIn(adminId);

        // Every user of the tenant is listed.
        portal.Get("partnerusers.aspx");
        Assert.Contains(annId.ToString(), portal.GridKeys("Grid1"));
        Assert.Contains(bobId.ToString(), portal.GridKeys("Grid1"));

        // "Starts with ann" leaves Ann alone.
        portal.Raise("ddlFilterComparator", "", ("ddlFilterComparator", "3"));
        portal.ClickImage("btnFilterUsers", ("tbxUserFilter", "ann-"));
        Assert.Equal(new[] { annId.ToString() }, portal.GridKeys("Grid1"));

        // The export has the filtered users only.
        portal.Get("partneruser_report.aspx");
        Assert.StartsWith("text/csv", portal.ContentType);
        string csv = System.Text.Encoding.UTF8.GetString(portal.Body);
        Assert.Contains("\"ann-" + domain + "\"", csv);
        Assert.DoesNotContain("bob-" + domain, csv);

        // Deleting Bob (confirmed in the dialog) removes him.
        portal.Get("partnerusers.aspx");
        portal.Raise("ddlFilterComparator", "", ("ddlFilterComparator", "0"));
        portal.RaiseGridEvent("Delete", bobId.ToString());
        portal.Click("btnConfirm");
        Assert.Equal("0", PortalClient.Sql($"SELECT COUNT(*) FROM `PartnerUser` WHERE `Id`={bobId};"));
        Assert.Equal("1", PortalClient.Sql($"SELECT COUNT(*) FROM `PartnerUser` WHERE `Id`={annId};"));
    }
}

/*
 * One test signs in a super admin of tenant 1, inserts two acknowledgments for users of a fresh
 * tenant, then reads Grid1 after choosing that tenant in ddlClient and after filtering by login
 * name. Each step posts the page the previous one left, so the tenant is chosen before the filter
 * applies.
 */
namespace VelraVio.Portal.Tests;

/// <summary>partneruserlicenseacknowledgment.aspx: a super admin's list of the users' terms acknowledgments of a tenant.</summary>
public class LicenceAcknowledgmentTests
{
    [Fact]
    public void A_super_admin_lists_a_tenants_acknowledgments_filtered_by_login_name()
    {
        string domain = "lack-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        int partnerId = PortalClient.CreateTenant(domain);
        int superAdminId = PortalClient.CreateAdmin(1, "super-" + domain, "S", "Y");
        int eveId = PortalClient.CreateAdmin(partnerId, "eve-" + domain, "N");
        int fredId = PortalClient.CreateAdmin(partnerId, "fred-" + domain, "N");
        // Fred's acknowledgment date is later than Eve's, which is why newest-first puts Fred in
        // the first row.
        PortalClient.Sql($"INSERT INTO `PartnerUserLicenseAcknowledgment` (`PartnerUserId`,`AcknowledgeDate`,`ExpiresDate`) VALUES " +
                         $"({eveId},'2026-01-02 10:00:00','2027-01-02 10:00:00'),({fredId},'2026-02-03 11:00:00','2027-02-03 11:00:00');");
        PortalClient portal = PortalClient.SignIn(superAdminId);

        // The tenant's two acknowledgments, newest first, under the grid's headers.
        portal.Get("partneruserlicenseacknowledgment.aspx");
        // Sets ddlClient to the tenant and names it as __EVENTTARGET, as the auto-postback list
        // does on change.
        portal.Raise("ddlClient", "", ("ddlClient", partnerId.ToString()));
        Assert.Contains("Company User Login Name Acknowledgment Date Expires Date", portal.PageText());
        string[][] rows = portal.GridRows("Grid1");
        Assert.Equal(new[] { "fred-" + domain, "eve-" + domain }, rows.Select(row => row[2]).ToArray());
        // Column 0 holds the company, which CreateTenant names after the domain.
        Assert.All(rows, row => Assert.Equal(domain, row[0]));

        // "Equals eve-..." leaves Eve's.
        portal.Raise("ddlFilterComparator", "", ("ddlFilterComparator", "1"));
        // The image button is seen as clicked through its .x/.y fields, posted together with the
        // filter text.
        portal.ClickImage("btnFilterUsers", ("tbxUserFilter", "eve-" + domain));
        Assert.Equal(new[] { "eve-" + domain }, portal.GridRows("Grid1").Select(row => row[2]).ToArray());
    }
}

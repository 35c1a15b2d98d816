/*
 * End-to-end tests against the running test site. Each test gets a signed-in PortalClient: a fresh
 * tenant from TokenPagesTests.SignedInTenant, a super admin, or a newly created admin. It drives a
 * page with Get, Click or RaiseGridEvent, posting form fields, then reads the database through
 * PortalClient.Sql to check what the page stored or deleted. Where several rows come back, the
 * expected strings show them joined by newlines and their columns by tabs.
 */
namespace VelraVio.Portal.Tests;

/// <summary>
/// The batch pages (batches.aspx, batchdetail.aspx), the print jobs (jobs.aspx, jobprintdetail.aspx) and a tenant's
/// FIDO pages (clientcustomizeu2f.aspx: app ids and trusted origins; clientcustomizeuaf.aspx: the UAF policy).
/// </summary>
public class BatchJobFidoPagesTests
{
    [Fact]
    public void A_batch_is_added_listed_and_deleted()
    {
        // The returned name goes into the description, so the lookup below matches only this
        // test's batch.
        var (partnerId, _, portal, name) = TokenPagesTests.SignedInTenant("batch");

        // Id=-1 opens the page for a new batch. The new row's Id is then found by its tenant,
        // description and comments.
        portal.Get("batchdetail.aspx?Id=-1");
        portal.Click("btnAction", ("tbxDescriptionData", "spare " + name), ("tbxCommentsData", "shelf 3"));
        string batchId = PortalClient.Sql($"SELECT `Id` FROM `Batch` WHERE `Partner Id`={partnerId} AND `Description`='spare {name}' AND `Comments`='shelf 3';");
        // Sql returns "" when no row matches, so this proves the save inserted a row.
        Assert.NotEqual("", batchId);

        portal.Get("batches.aspx");
        // The grid is keyed by row Id and lists this tenant's one batch.
        Assert.Equal(new[] { batchId }, portal.GridKeys("Grid1"));
        // The grid's delete event takes effect only after btnConfirm is clicked; the count of 0
        // then shows the row is gone from the table.
        portal.RaiseGridEvent("Delete", batchId);
        portal.Click("btnConfirm");

        Assert.Equal("0", PortalClient.Sql($"SELECT COUNT(*) FROM `Batch` WHERE `Id`={batchId};"));
    }

    [Fact]
    public void A_card_print_job_is_added_and_updated()
    {
        var (partnerId, _, portal, name) = TokenPagesTests.SignedInTenant("job");

        portal.Get("jobs.aspx");
        portal.Get("jobprintdetail.aspx");
        portal.Click("btnAction", ("tbxDescriptionData", "cards " + name));
        // The Type and Status values are matched exactly as the page stores them for a new card
        // print job.
        string jobId = PortalClient.Sql($"SELECT `Id` FROM `Job` WHERE `Partner Id`={partnerId} AND `Type`=0 AND `Status`=0 AND `Description`='cards {name}';");
        Assert.NotEqual("", jobId);
        Assert.Equal("Print matrix cards", portal.Value("tbxJobType"));

        // The second save is checked on the first job's row, found by its Id.
        portal.Click("btnAction", ("tbxDescriptionData", "cards for branch " + name));
        Assert.Equal("cards for branch " + name, PortalClient.Sql($"SELECT `Description` FROM `Job` WHERE `Id`={jobId};"));
    }

    [Fact]
    public void A_super_admins_print_job_belongs_to_the_tenant_shown_first()
    {
        PortalClient portal = TenantTests.SuperAdmin();
        string description = "cards " + Guid.NewGuid().ToString("N").Substring(0, 8);

        // The list's New link; the tenant list is kept as it opens.
        portal.Get("jobs.aspx");
        portal.Get("jobprintdetail.aspx");
        // The tenant selected in the drop-down before saving is the Partner Id expected on the
        // stored job.
        string partnerId = portal.Value("ddlClientData");
        Assert.NotEqual("", partnerId);
        portal.Click("btnAction", ("tbxDescriptionData", description), ("tbxUnits", "10"));

        Assert.Equal(partnerId, PortalClient.Sql($"SELECT `Partner Id` FROM `Job` WHERE `Description`='{description}';"));
    }

    [Fact]
    public void U2f_app_id_is_added_and_its_trusted_origins_saved()
    {
        var (partnerId, _, portal, _) = TokenPagesTests.SignedInTenant("u2f");

        portal.Get("clientcustomizeu2f.aspx");
        portal.Click("btnNew", ("tbxNewAppId", "https://app.example"));
        // The added app id becomes the selected one.
        Assert.Equal("https://app.example", portal.Value("ddlAppId"));

        // the grid's empty rows take the origins
        string cell = System.Text.RegularExpressions.Regex.Match(portal.Html, "name=\"([^\"]*\\$Grid1)\\$rows\"").Groups[1].Value + "$cell";
        portal.Click("btnAction", (cell + "0_1", "https://one.example"), (cell + "1_1", "https://two.example"));

        // Ordered by Id, the app id's own row comes first, then the origins in the order they were
        // entered.
        Assert.Equal("https://app.example\nhttps://one.example\nhttps://two.example",
            PortalClient.Sql($"SELECT `Facet App` FROM `FIDOFacetList` WHERE `Partner Id`={partnerId} AND `AppId`='https://app.example' AND `Fido Type`=8 ORDER BY `Id`;"));
    }

    [Fact]
    public void Uaf_policy_is_kept_for_registration_and_authentication()
    {
        var (partnerId, _, portal, _) = TokenPagesTests.SignedInTenant("uaf");
        string policy = "{\"accepted\":[[{\"aaid\":[\"4e4e#4005\"]}]]}";

        portal.Get("clientcustomizeuaf.aspx");
        portal.Click("btnAction", ("tbxPolicyJson", policy));

        // One save stores the same JSON under both policy types. Ordering by policy_type puts
        // Authentication first.
        Assert.Equal("Authentication\t" + policy + "\nRegistration\t" + policy,
            PortalClient.Sql($"SELECT `policy_type`, `json` FROM `FIDOPolicyJson` WHERE `partner_id`={partnerId} ORDER BY `policy_type`;"));
    }

    [Fact]
    public void The_batch_token_and_fido_pages_take_the_postbacks_of_an_admin_who_has_not_opened_the_start_page()
    {
        // A tenant admin whose sessions go straight to each page: no tenant filter was kept in the session.
        string name = "nofilter-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        int partnerId = PortalClient.CreateTenant(name);
        int adminId = PortalClient.CreateAdmin(partnerId, "admin-" + name);
        // The batch and the token are inserted directly, so no page visit leaves anything in the
        // session.
        string batchId = PortalClient.Sql($"INSERT INTO `Batch` (`Partner Id`,`Description`) VALUES ({partnerId},'spare {name}'); SELECT LAST_INSERT_ID();");
        int token = TokenPagesTests.Token(partnerId, name);

        // A batch's and a token's delete icons, confirmed, delete them.
        PortalClient batches = new PortalClient(adminId);
        batches.Get("batches.aspx");
        batches.RaiseGridEvent("Delete", batchId);
        batches.Click("btnConfirm");
        Assert.Equal("0", PortalClient.Sql($"SELECT COUNT(*) FROM `Batch` WHERE `Id`={batchId};"));
        PortalClient devices = new PortalClient(adminId);
        devices.Get("devices.aspx");
        devices.RaiseGridEvent("Delete", token.ToString());
        devices.Click("btnConfirm");
        Assert.Equal("0", PortalClient.Sql($"SELECT COUNT(*) FROM `Device` WHERE `Id`={token};"));

        // A U2F app id is added, and its origins saved twice: an origin given again is skipped and the ones after it kept.
        PortalClient u2f = new PortalClient(adminId);
        u2f.Get("clientcustomizeu2f.aspx");
        u2f.Click("btnNew", ("tbxNewAppId", "https://app.example"));
        string cell = System.Text.RegularExpressions.Regex.Match(u2f.Html, "name=\"([^\"]*\\$Grid1)\\$rows\"").Groups[1].Value + "$cell";
        u2f.Click("btnAction", (cell + "0_1", "https://one.example"), (cell + "1_1", "https://two.example"));
        // The repeated one.example is skipped and three.example is added, which gives four rows in
        // total.
        u2f.Click("btnAction", (cell + "2_1", "https://one.example"), (cell + "3_1", "https://three.example"));
        Assert.Equal("https://app.example\nhttps://one.example\nhttps://two.example\nhttps://three.example",
            PortalClient.Sql($"SELECT `Facet App` FROM `FIDOFacetList` WHERE `Partner Id`={partnerId} AND `AppId`='https://app.example' AND `Fido Type`=8 ORDER BY `Id`;"));

        // The UAF policy is saved.
        string policy = "{\"accepted\":[[{\"aaid\":[\"4e4e#4005\"]}]]}";
        // Again a separate client, so the UAF page also starts from a session no other page has
        // touched.
        PortalClient uaf = new PortalClient(adminId);
        uaf.Get("clientcustomizeuaf.aspx");
        uaf.Click("btnAction", ("tbxPolicyJson", policy));
        Assert.Equal("Authentication\t" + policy + "\nRegistration\t" + policy,
            PortalClient.Sql($"SELECT `policy_type`, `json` FROM `FIDOPolicyJson` WHERE `partner_id`={partnerId} ORDER BY `policy_type`;"));
    }
}

namespace VelraVio.Portal.Tests;

/// <summary>
/// The licence pages: about.aspx shows where the licence is looked for, aboutlic.aspx verifies and saves a pasted one.
/// None passes here; the test copy keeps its licence file in .run/site008test/licence (tools/site.sh).
/// </summary>
public class AboutTests
{
    [Fact]
    public void About_names_the_missing_licence_file_for_a_super_admin()
    {
        PortalClient portal = TenantTests.SuperAdmin();

        portal.Get("about.aspx");

        // No licence passes: the page says so and names the folder and file it looked in.
        Assert.Contains("No valid licence file was found.", portal.Messages());
        Assert.EndsWith("site008test/licence", portal.TextOf("tbxLicensePath"));
        Assert.Equal("site.lic", portal.TextOf("tbxLicenseFileName"));
        Assert.StartsWith("Build:", portal.TextOf("lblVersion"));
    }

    [Fact]
    public void A_pasted_licence_is_refused_and_a_saved_one_is_read_and_refused()
    {
        string domain = "aboutlic-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        string licence = "{\"license\":\"made up for " + domain + "\",\"signature\":\"AAAA\"}";
        PortalClient portal = TenantTests.SuperAdmin();
        portal.Get("aboutlic.aspx");

        // Nothing pasted, then a made-up licence: both refused, and Save is disabled.
        portal.Click("btnAction", ("tbxLicenseData", ""));
        Assert.Contains("Paste a licence first.", portal.Messages());
        portal.Click("btnAction", ("tbxLicenseData", licence));
        Assert.Contains("The licence is not valid: The licence could not be verified.", portal.Messages());
        Assert.Matches("<input[^>]*name=\"[^\"]*btnSave\"[^>]*disabled=\"disabled\"", portal.Html);

        // Saved as it is from a fresh page (Save is enabled there), the file holds the text; reading it refuses it.
        portal.Get("aboutlic.aspx");
        portal.Click("btnSave", ("tbxLicenseData", licence));
        Assert.Equal(licence, File.ReadAllText(PortalClient.RepoPath(".run", "site008test", "licence", "site.lic")));
        portal.Get("about.aspx");
        Assert.Contains("No valid licence file was found.", portal.Messages());
        Assert.Equal(string.Empty, portal.TextOf("tbxStatus"));
    }
}

namespace VelraVio.Portal.Tests;

/// <summary>The licence pages: about.aspx shows where the licence is looked for, aboutlic.aspx verifies a pasted one (none passes here).</summary>
public class AboutTests
{
    [Fact]
    public void About_names_the_missing_licence_file_for_a_super_admin()
    {
        string domain = "about-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        int superAdminId = PortalClient.CreateAdmin(PortalClient.CreateTenant(domain), "root-" + domain, "S", "Y");
        PortalClient portal = new PortalClient(superAdminId);

        portal.Get("about.aspx");

        // No licence ships: the page says so and names the folder and file it looked for.
        Assert.Contains("No licence file was found.", portal.Messages());
        Assert.Equal("site.lic", portal.TextOf("tbxLicenseFileName"));
        Assert.StartsWith("Build:", portal.TextOf("lblVersion"));
    }

    [Fact]
    public void A_pasted_licence_is_never_verified()
    {
        string domain = "aboutlic-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        int superAdminId = PortalClient.CreateAdmin(PortalClient.CreateTenant(domain), "root-" + domain, "S", "Y");
        PortalClient portal = new PortalClient(superAdminId);
        portal.Get("aboutlic.aspx");

        // Nothing pasted, then a made-up licence: both refused, and Save stays disabled.
        portal.Click("btnAction", ("tbxLicenseData", ""));
        Assert.Contains("Paste a licence first.", portal.Messages());
        portal.Click("btnAction", ("tbxLicenseData", "{\"license\":\"made up\",\"signature\":\"AAAA\"}"));
        Assert.Contains("The licence is not valid: The licence could not be verified.", portal.Messages());
        Assert.Matches("<input[^>]*name=\"[^\"]*btnSave\"[^>]*disabled=\"disabled\"", portal.Html);
    }
}

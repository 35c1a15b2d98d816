/*
 * Drives a fresh SiteClient session per test against the running site and checks what its start-up
 * wiring answers: where a tenant address and an unknown domain redirect, that the mobile info page
 * is served, and that a failing postback returns 500 and leaves an audit row.
 */
namespace BeldeMex.Tests;

/// <summary>What the 009 site's start-up wires: ssohttpModule's addresses and Global's audit row of an unhandled error.</summary>
public class StartTests
{
    [Fact]
    public void TenantAddress_LeadsToTheTenantsSignIn()
    {
        var site = new SiteClient();

        site.Get("a/" + Idp.Domain);

        Assert.EndsWith("/SSOLogin.aspx?d=" + Idp.Domain, site.Url);
        Assert.Contains("value=\"" + Idp.Domain + "\"", site.Html);
    }

    [Fact]
    public void UnhandledError_IsAudited_WithItsPath()
    {
        // A fresh probe in the query makes the request's path unique, so the audit row this run
        // wrote can be found by its RequestData.
        var probe = Guid.NewGuid().ToString("N");
        var site = new SiteClient();

        var (status, _) = site.Post("SSOLogin.aspx?probe=" + probe, "__VIEWSTATE=not-base64!&btnLogin=x", "application/x-www-form-urlencoded");

        Assert.Equal(System.Net.HttpStatusCode.InternalServerError, status);
        Assert.Equal("44\t9146", Idp.Sql($"SELECT `Action`, `ResultCode` FROM `PartnerUserAudit` WHERE `RequestData`='Path=/SSOLogin.aspx?probe={probe}';"));
    }

    [Fact]
    public void MobileInfoPage_IsServed()
    {
        var site = new SiteClient();

        site.Get("mobile/info.aspx");

        Assert.Contains("Single sign-on", site.Html);
        Assert.Contains("href=\"SSOLogin.aspx\"", site.Html);
    }

    [Fact]
    public void UnknownDomain_LeadsToTheBlankPage()
    {
        var site = new SiteClient();

        site.Get("SSOLogin.aspx?d=no-such-domain");

        Assert.EndsWith("/blank.aspx", site.Url);
    }
}

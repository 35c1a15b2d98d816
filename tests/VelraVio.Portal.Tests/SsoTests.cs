/*
 * Drives the tenant's SSO pages through PortalClient, either as an admin of a fresh tenant or as a
 * super admin, by posting form fields, raising postbacks and clicking buttons, and then checks the
 * outcome in the database through PortalClient.Sql. Sql returns text, with columns split by tabs
 * and rows by newlines, and NULL columns come back as the word NULL, which is why the expected
 * strings are tab-joined. Each test makes its own tenant under a domain with a random suffix, so
 * tests never share rows. Rows the pages would create are sometimes inserted directly, shaped the
 * way the portal stores them.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text;
using ElsaRix.DirectoryServices.Oidc;

namespace VelraVio.Portal.Tests;

/// <summary>
/// The tenant's SSO pages: settings and signing certificate, SAML2 service providers, OIDC clients, Entra EAM,
/// access policies and roles, and the super admin's app templates.
/// </summary>
public class SsoTests
{
    /// <summary>
    /// Service provider metadata used by the upload and the URL import. It lists the redirect
    /// endpoint before the POST one marked isDefault, and the tests expect the POST address, so the
    /// import must honour isDefault rather than document order. The entityID is expected as both SP
    /// issuer and audience. The two requested attributes cover a claim URI and a bare name.
    /// </summary>
    private const string SpMetadata = @"<?xml version=""1.0""?>
<md:EntityDescriptor xmlns:md=""urn:oasis:names:tc:SAML:2.0:metadata"" entityID=""https://sp.example.test/saml"">
  <md:SPSSODescriptor AuthnRequestsSigned=""true"" protocolSupportEnumeration=""urn:oasis:names:tc:SAML:2.0:protocol"">
    <md:SingleLogoutService Binding=""urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect"" Location=""https://sp.example.test/saml/slo"" />
    <md:AssertionConsumerService index=""2"" Binding=""urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect"" Location=""https://sp.example.test/saml/acs-redirect"" />
    <md:AssertionConsumerService index=""1"" isDefault=""true"" Binding=""urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST"" Location=""https://sp.example.test/saml/acs"" />
    <md:AttributeConsumingService index=""0"">
      <md:ServiceName xml:lang=""en"">Example Service</md:ServiceName>
      <md:RequestedAttribute Name=""http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress"" />
      <md:RequestedAttribute Name=""department"" />
    </md:AttributeConsumingService>
  </md:SPSSODescriptor>
</md:EntityDescriptor>";

    /// <summary>A tenant and a signed-in admin of it.</summary>
    private static (int PartnerId, int UserId, PortalClient Portal) NewTenantAdmin(string prefix)
    {
        // Eight hex characters of a new GUID keep domain and user names unique when the tests run
        // against a shared database.
        string domain = prefix + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        int partnerId = PortalClient.CreateTenant(domain);
        // Called without the extra kind arguments that the super-admin tests pass ("S", "Y"), so
        // this user is the tenant's ordinary admin.
        int userId = PortalClient.CreateAdmin(partnerId, "admin-" + domain);
        // The returned client is already acting as this user, so a test can open its pages
        // straight away.
        return (partnerId, userId, new PortalClient(userId));
    }

    /// <summary>
    /// The certificate is created on the first visit, replaced on renewal, and then served as a
    /// download.
    /// </summary>
    [Fact]
    public void The_sso_page_makes_the_tenants_signing_certificate_renews_it_and_streams_it()
    {
        (int partnerId, _, PortalClient portal) = NewTenantAdmin("ssocert");

        // The first visit makes the tenant's settings with a self-signed certificate of its domain.
        portal.Get("clientcustomizesso.aspx");
        // Reading the column right after the first GET shows that merely opening the page wrote
        // the tenant's settings row. The value is base64 of the certificate's DER bytes.
        string first = PortalClient.Sql($"SELECT `SSO Cert Public` FROM `PartnerSSOSettings` WHERE `Partner Id`={partnerId};");
        // X509CertificateLoader.LoadCertificate parses the raw DER bytes and gives access to
        // thumbprint and subject.
        X509Certificate2 firstCertificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(first));
        Assert.Equal(firstCertificate.Thumbprint, portal.Value("tbxThumbPrint"));
        // The subject's CN starts with the tenant's domain, whose prefix is ssocert.
        Assert.StartsWith("CN=ssocert-", firstCertificate.Subject);

        // Renewal (confirmed in the dialog) stores and shows a new certificate whose key opens with the stored password.
        portal.Click("btnRenewCert");
        // btnRenewCert only opens the confirmation dialog; nothing changes until btnConfirm is
        // posted.
        portal.Click("btnConfirm");
        // Three columns come back: the public DER, the PKCS#12 blob with the key, and its
        // password.
        string[] renewed = PortalClient.Sql($"SELECT `SSO Cert Public`, `SSO Cert`, `SSO PW` FROM `PartnerSSOSettings` WHERE `Partner Id`={partnerId};").Split('\t');
        Assert.NotEqual(first, renewed[0]);
        X509Certificate2 renewedCertificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(renewed[0]));
        Assert.Equal(renewedCertificate.Thumbprint, portal.Value("tbxThumbPrint"));
        // Opening the PKCS#12 with the stored password and finding a private key proves that the
        // blob and the password belong together.
        Assert.True(X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(renewed[1]), renewed[2]).HasPrivateKey);
        // Toasts are read as "kind: message" strings.
        Assert.Contains("success: " + "The SSO settings were saved.", portal.Toasts());

        // The download page streams the certificate's DER bytes, named after the domain.
        portal.Get("clientcustomizessodownloadcert.aspx");
        // The download must be byte-for-byte the stored public certificate, not a PEM or base64
        // rendering.
        Assert.Equal(Convert.FromBase64String(renewed[0]), portal.Body);
    }

    /// <summary>
    /// A super admin's tenant choice in the dropdown decides which tenant a renewal touches.
    /// </summary>
    [Fact]
    public void A_super_admin_renews_the_certificate_of_the_tenant_chosen_in_the_list()
    {
        // A super admin of a tenant of their own, on the start page (which keeps that tenant), and a second tenant.
        string domain = "ssopick-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        int ownId = PortalClient.CreateTenant(domain);
        int otherId = PortalClient.CreateTenant("other-" + domain);
        // SignIn is used here instead of the constructor so the session starts on the start page,
        // which per the comment above keeps the admin's own tenant selected.
        PortalClient portal = PortalClient.SignIn(PortalClient.CreateAdmin(ownId, "super-" + domain, "S", "Y"));

        // The SSO page opens on the own tenant; the other one is chosen in the list, and its certificate renewed.
        portal.Get("clientcustomizesso.aspx");
        // A postback of ddlClient with an empty argument and the other tenant's id as the field
        // value, as the browser's change event would send.
        portal.Raise("ddlClient", "", ("ddlClient", otherId.ToString()));
        // Both certificates are read after switching tenants and before renewing, so the
        // comparison below isolates the renewal's effect.
        string own = PortalClient.Sql($"SELECT `SSO Cert Public` FROM `PartnerSSOSettings` WHERE `Partner Id`={ownId};");
        string other = PortalClient.Sql($"SELECT `SSO Cert Public` FROM `PartnerSSOSettings` WHERE `Partner Id`={otherId};");
        portal.Click("btnRenewCert");
        portal.Click("btnConfirm");

        // The chosen tenant's certificate changed while the admin's own tenant kept its
        // certificate.
        Assert.NotEqual(other, PortalClient.Sql($"SELECT `SSO Cert Public` FROM `PartnerSSOSettings` WHERE `Partner Id`={otherId};"));
        Assert.Equal(own, PortalClient.Sql($"SELECT `SSO Cert Public` FROM `PartnerSSOSettings` WHERE `Partner Id`={ownId};"));
    }

    /// <summary>
    /// With the RADIUS engine chosen, a save needs both the server and the shared secret.
    /// </summary>
    [Fact]
    public void Sso_settings_keep_a_radius_server_and_secret_and_refuse_a_radius_engine_without_its_secret()
    {
        (int partnerId, _, PortalClient portal) = NewTenantAdmin("ssoset");
        // The visit creates the settings row, which is why the later query has a row to read NULLs
        // from.
        portal.Get("clientcustomizesso.aspx");

        // RADIUS with OTP (engine 2) needs the server and the shared secret.
        portal.Raise("ddlUserAuthType", "", ("ddlUserAuthType", "2"));
        // tbx2FAAuthEndPoint holds the shared secret for this engine; posting it empty must be
        // refused.
        portal.Click("btnAction", ("ddlAllowSSO", "1"), ("tbxUserAuthEndPoint", "127.0.0.1:1812"), ("tbx2FAAuthEndPoint", ""));
        Assert.Contains("Enter the RADIUS shared secret.", portal.Messages());
        // A refused save stores nothing: both endpoints stay NULL.
        Assert.Equal("NULL\tNULL", PortalClient.Sql($"SELECT `C1F Endpoint`, `C2F Endpoint` FROM `PartnerSSOSettings` WHERE `Partner Id`={partnerId};"));

        // The same post with a secret is accepted.
        portal.Click("btnAction", ("ddlAllowSSO", "1"), ("tbxUserAuthEndPoint", "127.0.0.1:1812"), ("tbx2FAAuthEndPoint", "radius-secret"));
        // The server goes to the first-factor endpoint and the secret to the second-factor
        // endpoint column.
        Assert.Equal("1\t2\t127.0.0.1:1812\tradius-secret", PortalClient.Sql($"SELECT `Allow SSO`, `C1F Auth Engine`, `C1F Endpoint`, `C2F Endpoint` FROM `PartnerSSOSettings` WHERE `Partner Id`={partnerId};"));
    }

    /// <summary>
    /// The metadata upload fills the new-app form, and the save stores what the metadata says.
    /// </summary>
    [Fact]
    public void A_saml2_service_provider_is_added_from_its_uploaded_metadata()
    {
        (int partnerId, _, PortalClient portal) = NewTenantAdmin("samlsp");

        // A new app: the upload fills the SP fields and the attributes from the metadata.
        portal.Get("clientcustomizessopartnerappdetail.aspx");
        // Opens the upload dialog; the file travels with the confirm click.
        portal.Click("btnUploadMetaData");
        // Posts the metadata bytes as the FileUpload1 field along with the dialog's confirm
        // button.
        portal.ClickWithFile("btnConfirmUpload", "FileUpload1", "sp-metadata.xml", Encoding.UTF8.GetBytes(SpMetadata));
        Assert.Equal("https://sp.example.test/saml/acs", portal.Value("tbxlSSO_Assertion_Consumer_Service_URL"));
        Assert.Equal("Example Service", portal.Value("tbxSSO_App_Name"));
        // Saves with the fields exactly as the upload filled them.
        portal.Click("btnAction");

        // The app is stored with what the metadata said, named within the tenant by its own id.
        string[] app = PortalClient.Sql($"SELECT `Id`, `SSO App Id`, `SSO App Name`, `SSO Assertion Consumer Service URL`, `SSO SP Issuer`, `SSO Audience URI`, `SSO SP Logout URL`, `SSOSPLogoutBinding`, `SSORequireSignedLogoutRequests`, `SSO IdP Issuer`, `Stock App Id` FROM `PartnerSSOApps` WHERE `PartnerId`={partnerId};").Split('\t');
        // SSO App Id equals the row's own Id, the convention the direct inserts elsewhere copy
        // with LAST_INSERT_ID.
        Assert.Equal(app[0], app[1]);
        Assert.Equal("Example Service", app[2]);
        Assert.Equal("https://sp.example.test/saml/acs", app[3]);
        // Issuer and audience both come from the metadata's entityID.
        Assert.Equal("https://sp.example.test/saml", app[4]);
        Assert.Equal("https://sp.example.test/saml", app[5]);
        // Logout address and binding come from SingleLogoutService.
        Assert.Equal("https://sp.example.test/saml/slo", app[6]);
        Assert.Equal("urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect", app[7]);
        // SSORequireSignedLogoutRequests is stored as 1 for this metadata.
        Assert.Equal("1", app[8]);
        // The IdP issuer ends in /meta/ followed by the tenant's domain, read back from Partner.
        Assert.EndsWith("/meta/" + PortalClient.Sql($"SELECT `Domain Name` FROM `Partner` WHERE `Id`={partnerId};"), app[9]);
        // Custom apps carry Stock App Id -1, as in the direct inserts elsewhere.
        Assert.Equal("-1", app[10]);
        // Attributes are stored as name/value XML fragments.
        string attributes = PortalClient.Sql($"SELECT `SSO Attribute List Value Pairs` FROM `PartnerSSOApps` WHERE `PartnerId`={partnerId};");
        // A claim URI gets the value _emailaddress, while the bare name department gets an empty
        // value.
        Assert.Contains("<name>http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress</name><value>_emailaddress</value>", attributes);
        Assert.Contains("<name>department</name><value></value>", attributes);

        // The tenant's SSO page lists it.
        portal.Get("clientcustomizesso.aspx");
        // GridKeys returns the data keys of the GridApps rows, so this finds the stored row's Id.
        Assert.Contains(app[0], portal.GridKeys("GridApps"));
    }

    /// <summary>
    /// The portal fetches metadata from an address served by a one-shot local HTTP listener.
    /// </summary>
    [Fact]
    public void A_saml2_service_providers_metadata_is_imported_from_its_address()
    {
        (int partnerId, _, PortalClient portal) = NewTenantAdmin("samlurl");

        // The service provider publishes its metadata on this machine.
        System.Net.Sockets.TcpListener probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        // Binding port 0 lets the OS pick a free port; the probe is stopped so HttpListener can
        // take that port.
        probe.Start();
        int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using System.Net.HttpListener listener = new System.Net.HttpListener();
        // An HttpListener prefix must end with a slash; any path under it, such as /metadata,
        // matches.
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Serves exactly one request: GetContext blocks until the portal fetches, and then the
        // task ends.
        Task serve = Task.Run(() =>
        {
            System.Net.HttpListenerContext context = listener.GetContext();
            byte[] body = Encoding.UTF8.GetBytes(SpMetadata);
            context.Response.ContentType = "application/samlmetadata+xml";
            context.Response.OutputStream.Write(body, 0, body.Length);
            // Close completes the response so the portal's read finishes.
            context.Response.Close();
        });

        // Verify reads it from the address, import fills the form, and the app is saved with it.
        portal.Get("clientcustomizessopartnerappdetail.aspx");
        // Opens the import dialog, where the address is entered.
        portal.Click("btnImportMetaData");
        portal.Click("btnVerifyMetaData", ("tbxSPMetaDataUrl", $"http://127.0.0.1:{port}/metadata"));
        // The background task finishing within 30 seconds proves the fetch really reached the
        // listener.
        Assert.True(serve.Wait(TimeSpan.FromSeconds(30)));
        // Confirming copies the fetched metadata into the form.
        portal.Click("btnConfirm");
        Assert.Equal("https://sp.example.test/saml/acs", portal.Value("tbxlSSO_Assertion_Consumer_Service_URL"));
        // Save, then check that the app row holds the metadata's name and ACS address.
        portal.Click("btnAction");
        Assert.Equal("Example Service\thttps://sp.example.test/saml/acs", PortalClient.Sql($"SELECT `SSO App Name`, `SSO Assertion Consumer Service URL` FROM `PartnerSSOApps` WHERE `PartnerId`={partnerId};"));
    }

    /// <summary>
    /// The client saves with defaults, and the generated secret is stored only as salt and hash.
    /// </summary>
    [Fact]
    public void An_oidc_client_is_saved_and_its_stored_hash_verifies_the_secret_shown_once()
    {
        (int partnerId, _, PortalClient portal) = NewTenantAdmin("oidc");

        // A new confidential client with the default lifetimes and scopes.
        portal.Get("clientcustomizessooidcappdetail.aspx");
        // Only id, name and redirect are posted; every other column below is a page default.
        portal.Click("btnAction", ("tbxClientId", "portal-app"), ("tbxClientName", "Portal App"), ("tbxRedirectUris", "https://app.example.test/callback"));
        // Expected defaults: scope openid, grant authorization_code, PKCE on, 3600-second access
        // tokens, and no secret hash yet.
        Assert.Equal("Portal App\thttps://app.example.test/callback\topenid\tauthorization_code\t1\t3600\tNULL", PortalClient.Sql(
            $"SELECT `ClientName`, `RedirectUris`, `AllowedScopes`, `AllowedGrantTypes`, `RequirePkce`, `AccessTokenLifetimeSecs`, `ClientSecretHash` FROM `OidcClient` WHERE `PartnerId`={partnerId} AND `ClientId`='portal-app';"));

        // A generated secret is shown once; only its salt and hash are stored, and they verify it.
        portal.Click("btnGenerateSecret");
        // The new secret is read from the page, the only place it appears in clear.
        string secret = portal.Value("tbxNewSecret");
        // Pins the secret's length at 43 characters.
        Assert.Equal(43, secret.Length);
        string[] stored = PortalClient.Sql($"SELECT `ClientSecretSalt`, `ClientSecretHash` FROM `OidcClient` WHERE `PartnerId`={partnerId} AND `ClientId`='portal-app';").Split('\t');
        // Neither salt nor hash contains the clear secret.
        Assert.DoesNotContain(secret, string.Join(" ", stored));
        // OidcClientSecret.Verify recomputes from salt and hash: the shown secret passes, and one
        // extra character fails.
        Assert.True(OidcClientSecret.Verify(secret, stored[0], stored[1]));
        Assert.False(OidcClientSecret.Verify(secret + "x", stored[0], stored[1]));
    }

    /// <summary>
    /// Two refused saves of one client.
    /// </summary>
    [Fact]
    public void An_oidc_client_is_refused_with_a_plain_http_redirect_or_a_lifetime_that_is_no_positive_number()
    {
        (int partnerId, _, PortalClient portal) = NewTenantAdmin("oidcbad");
        portal.Get("clientcustomizessooidcappdetail.aspx");

        // A plain-http redirect to a host other than localhost is refused with this message.
        portal.Click("btnAction", ("tbxClientId", "bad-app"), ("tbxRedirectUris", "http://app.example.test/callback"));
        Assert.Contains("http://app.example.test/callback is no https address (http only for localhost).", portal.Messages());

        // With a valid https redirect, a lifetime of 0 is refused.
        portal.Click("btnAction", ("tbxClientId", "bad-app"), ("tbxRedirectUris", "https://app.example.test/callback"), ("tbxAccessLifetime", "0"));
        Assert.Contains("Lifetimes must be positive whole numbers of seconds.", portal.Messages());
        // Neither attempt created a row.
        Assert.Equal("0", PortalClient.Sql($"SELECT COUNT(*) FROM `OidcClient` WHERE `PartnerId`={partnerId};"));
    }

    /// <summary>
    /// The EAM form saves even with the {tenant-id} placeholder left in the URL.
    /// </summary>
    [Fact]
    public void The_entra_eam_settings_are_saved_for_the_tenant()
    {
        (int partnerId, _, PortalClient portal) = NewTenantAdmin("eam");

        portal.Get("clientcustomizessoeamconfig.aspx");
        // The URL keeps the literal {tenant-id} placeholder to trigger the warning.
        portal.Click("btnAction", ("tbxClientId", "eam-client"),
            ("tbxConfigUrl", "https://login.microsoftonline.com/{tenant-id}/v2.0/.well-known/openid-configuration"),
            ("tbxRedirectUris", "https://login.microsoftonline.com/common/federation/externalauthprovider"), ("ddlAcr", "possession"));

        // Saved, with a warning that the tenant id is still the placeholder.
        Assert.Equal("1\team-client\thttps://login.microsoftonline.com/{tenant-id}/v2.0/.well-known/openid-configuration\tpossession", PortalClient.Sql(
            $"SELECT `Enabled`, `ClientId`, `EntraOpenIdConfigurationUrl`, `Acr` FROM `EamConfig` WHERE `PartnerId`={partnerId};"));
        // The row is stored enabled, yet a warning toast points at the unreplaced placeholder.
        Assert.Contains(portal.Toasts(), toast => toast.StartsWith("warning: The OpenID configuration URL still holds {tenant-id}"));
    }

    /// <summary>
    /// A policy is stored with a Monday time window, a blocked Tuesday, one app and one role.
    /// </summary>
    [Fact]
    public void An_access_policy_is_saved_with_its_day_windows_apps_and_roles()
    {
        (int partnerId, _, PortalClient portal) = NewTenantAdmin("policy");
        // Each app is inserted with SSO App Id 0 and then set to its own Id, matching rows the
        // portal makes. Ordering by name makes apps[0] Mail and apps[1] Wiki.
        string[] apps = PortalClient.Sql($@"INSERT INTO `PartnerSSOApps` (`PartnerId`,`SSO App Id`,`SSO App Name`,`Stock App Id`) VALUES ({partnerId},0,'Mail',-1);
            UPDATE `PartnerSSOApps` SET `SSO App Id`=`Id` WHERE `Id`=LAST_INSERT_ID();
            INSERT INTO `PartnerSSOApps` (`PartnerId`,`SSO App Id`,`SSO App Name`,`Stock App Id`) VALUES ({partnerId},0,'Wiki',-1);
            UPDATE `PartnerSSOApps` SET `SSO App Id`=`Id` WHERE `Id`=LAST_INSERT_ID();
            SELECT `Id` FROM `PartnerSSOApps` WHERE `PartnerId`={partnerId} ORDER BY `SSO App Name`;").Split('\n');
        // Two statements in one call; the SELECT's LAST_INSERT_ID returns the new role's Id.
        string role = PortalClient.Sql($"INSERT INTO `PartnerSSORoles` (`Partner Id`,`Name`) VALUES ({partnerId},'Staff'); SELECT LAST_INSERT_ID();");

        // Monday from 8:30 AM to 5:15 PM, Tuesday no access; the Mail app and the Staff role.
        portal.Get("clientssopolicydetail.aspx?Id=-1");
        // Switching Monday to type 2 by postback first, so the posted form carries Monday's time
        // fields.
        portal.Raise("ddlMonday_Access_Type", "", ("ddlMonday_Access_Type", "2"));
        (string, string)[] ticks = portal.CheckGridRows("GridApps", apps[0]).Concat(portal.CheckGridRows("Grid1", role)).ToArray();
        // Grid ticks and field values go in one post. Times use 12-hour dropdowns with AMPM 0 for
        // AM and 1 for PM.
        portal.Click("btnAction", ticks.Concat(new[] { ("tbxPolicy_NameData", "Office hours"), ("ddlTuesday_Access_Type", "0"),
            ("ddlMonday_Start_Time_HH", "8"), ("ddlMonday_Start_Time_MM", "30"), ("ddlMonday_Start_Time_AMPM", "0"),
            ("ddlMonday_End_Time_HH", "5"), ("ddlMonday_End_Time_MM", "15"), ("ddlMonday_End_Time_AMPM", "1") }).ToArray());

        // The policy is found by tenant and name, since its Id is made by the save.
        string policy = PortalClient.Sql($"SELECT `Id` FROM `PartnerSSOAppsPolicies` WHERE `Partner Id`={partnerId} AND `App Policy Name`='Office hours';");
        // 8:30 AM is stored as 8:30 and 5:15 PM as 17:15.
        Assert.Equal("2\t8:30\t17:15\t0", PortalClient.Sql($"SELECT `Monday Access Type`, `Monday Start Time`, `Monday End Time`, `Tuesday Access Type` FROM `PartnerSSOAppsPolicies` WHERE `Id`={policy};"));
        // The ticked app is linked to the policy.
        Assert.Equal(apps[0], PortalClient.Sql($"SELECT `SSO App Id` FROM `PartnerSSOAppsPoliciesApps` WHERE `SSO Apps Policies Id`={policy};"));
        // The role link lands in PartnerUserSSO under the Partner Group Id column.
        Assert.Equal(role, PortalClient.Sql($"SELECT `Partner Group Id` FROM `PartnerUserSSO` WHERE `App Policy Id`={policy};"));

        // The policy list and the tenant's SSO page show it.
        portal.Get("clientssopolicies.aspx");
        // GridRows gives each row's text, so these checks match on visible content.
        Assert.Contains(portal.GridRows("Grid1"), row => row.Contains("Office hours"));
        portal.Get("clientcustomizesso.aspx");
        // On the SSO page the app's row names the policy attached to it.
        Assert.Contains(portal.GridRows("GridApps"), row => row.Contains("Mail") && row.Contains("Office hours"));
    }

    /// <summary>
    /// Conversion of 12-hour times at the noon and midnight edges.
    /// </summary>
    [Fact]
    public void An_access_policy_day_from_12_AM_starts_at_hour_0_and_one_from_12_PM_at_hour_12()
    {
        (int partnerId, _, PortalClient portal) = NewTenantAdmin("midnight");

        // Monday from 12:00 AM to 6:00 AM, Tuesday from 12:30 PM to 1:00 PM.
        portal.Get("clientssopolicydetail.aspx?Id=-1");
        // Both days are set windowed by postback before their times are posted.
        portal.Raise("ddlMonday_Access_Type", "", ("ddlMonday_Access_Type", "2"));
        portal.Raise("ddlTuesday_Access_Type", "", ("ddlTuesday_Access_Type", "2"));
        // 12 AM to 6 AM on Monday; 12:30 PM to 1 PM on Tuesday.
        portal.Click("btnAction", ("tbxPolicy_NameData", "Night shift"),
            ("ddlMonday_Start_Time_HH", "12"), ("ddlMonday_Start_Time_MM", "0"), ("ddlMonday_Start_Time_AMPM", "0"),
            ("ddlMonday_End_Time_HH", "6"), ("ddlMonday_End_Time_MM", "0"), ("ddlMonday_End_Time_AMPM", "0"),
            ("ddlTuesday_Start_Time_HH", "12"), ("ddlTuesday_Start_Time_MM", "30"), ("ddlTuesday_Start_Time_AMPM", "1"),
            ("ddlTuesday_End_Time_HH", "1"), ("ddlTuesday_End_Time_MM", "0"), ("ddlTuesday_End_Time_AMPM", "1"));

        // 12 AM becomes hour 0, 12 PM stays 12 and 1 PM becomes 13; minutes are stored unpadded,
        // as in 0:0.
        Assert.Equal("0:0\t6:0\t12:30\t13:0", PortalClient.Sql($"SELECT `Monday Start Time`, `Monday End Time`, `Tuesday Start Time`, `Tuesday End Time` FROM `PartnerSSOAppsPolicies` WHERE `Partner Id`={partnerId} AND `App Policy Name`='Night shift';"));
    }

    /// <summary>
    /// Ticking the address box with no address, once and then again, never saves.
    /// </summary>
    [Fact]
    public void An_access_policy_with_the_address_box_ticked_is_refused_while_the_box_holds_only_its_prompt()
    {
        (int partnerId, _, PortalClient portal) = NewTenantAdmin("ipprompt");

        // Ticked with the box empty: refused, and the box shows the prompt.
        portal.Get("clientssopolicydetail.aspx?Id=-1");
        // chkNoAddress posted as on with tbxServerIPAddress left out, so the box arrives empty.
        portal.Click("btnAction", ("tbxPolicy_NameData", "Office only"), ("chkNoAddress", "on"));
        // The refused page refills the box with prompt text, so it is no longer empty.
        string prompt = portal.Value("tbxServerIPAddress");
        Assert.NotEmpty(prompt);

        // Sent again as it is, the prompt is no address: refused again, nothing saved.
        portal.Click("btnAction");
        // The prompt is not taken for an address: the page refuses again and shows the same
        // prompt.
        Assert.Equal(prompt, portal.Value("tbxServerIPAddress"));
        // Neither post saved a policy.
        Assert.Equal("0", PortalClient.Sql($"SELECT COUNT(*) FROM `PartnerSSOAppsPolicies` WHERE `Partner Id`={partnerId};"));
    }

    /// <summary>
    /// A role's member list is stored with the role and removed with it.
    /// </summary>
    [Fact]
    public void A_role_is_saved_with_its_users_and_deleted_from_the_role_list()
    {
        (int partnerId, int userId, PortalClient portal) = NewTenantAdmin("role");
        // The "N" kind gives an ordinary user of the tenant to tick as a member.
        int member = PortalClient.CreateAdmin(partnerId, "member-" + partnerId, "N");

        // Id=-1 opens the detail page for a new role, as it does for policies.
        portal.Get("clientssoroledetail.aspx?Id=-1");
        // Ticks the member's grid row and adds name and description to the same post.
        portal.Click("btnAction", portal.CheckGridRows("Grid1", member.ToString()).Append(("tbxRole_NameData", "Editors")).Append(("tbxDescription", "Edit the wiki")).ToArray());
        string role = PortalClient.Sql($"SELECT `Id` FROM `PartnerSSORoles` WHERE `Partner Id`={partnerId} AND `Name`='Editors' AND `Description`='Edit the wiki';");
        // Exactly one membership row, for the ticked user.
        Assert.Equal(member.ToString(), PortalClient.Sql($"SELECT `Partner User Id` FROM `PartnerSSORolesUsers` WHERE `Role Id`={role};"));

        // Deleting it from the list (confirmed) takes its users too.
        portal.Get("clientssoroles.aspx");
        // Raises the grid's Delete command with the role's key; this only opens the confirmation.
        portal.RaiseGridEvent("Delete", role);
        portal.Click("btnConfirm");
        // Two subqueries count the role and its memberships in one result: both are 0.
        Assert.Equal("0\t0", PortalClient.Sql($"SELECT (SELECT COUNT(*) FROM `PartnerSSORoles` WHERE `Id`={role}), (SELECT COUNT(*) FROM `PartnerSSORolesUsers` WHERE `Role Id`={role});"));
    }

    /// <summary>
    /// Bulk delete of the ticked rows, and a row icon that ignores the other ticks.
    /// </summary>
    [Fact]
    public void The_role_list_deletes_every_checked_role_and_a_rows_icon_deletes_only_its_own()
    {
        (int partnerId, _, PortalClient portal) = NewTenantAdmin("roles");
        // Thirteen roles named Role 01 to Role 13, one INSERT each. The closing SELECT returns
        // their Ids in creation order.
        string[] roles = PortalClient.Sql(string.Concat(Enumerable.Range(1, 13).Select(number => $"INSERT INTO `PartnerSSORoles` (`Partner Id`,`Name`) VALUES ({partnerId},'Role {number:00}');"))
            + $"SELECT `Id` FROM `PartnerSSORoles` WHERE `Partner Id`={partnerId} ORDER BY `Id`;").Split('\n');
        // Opens the list that holds all thirteen roles.
        portal.Get("clientssoroles.aspx");

        // Eleven checked: the confirmation names ten and counts the eleventh, and all eleven go.
        portal.Raise("hplDeleteSelected", "", portal.CheckGridRows("Grid1", roles.Take(11).ToArray()));
        // Confirming deletes every ticked role, even past the ten named in the dialog.
        portal.Click("btnConfirm");
        // Only roles 12 and 13 remain, in Id order.
        Assert.Equal(roles.Skip(11), PortalClient.Sql($"SELECT `Id` FROM `PartnerSSORoles` WHERE `Partner Id`={partnerId} ORDER BY `Id`;").Split('\n'));

        // A row's delete icon, with another row checked, deletes that row only.
        portal.RaiseGridEvent("Delete", roles[12], null, portal.CheckGridRows("Grid1", roles[11]));
        portal.Click("btnConfirm");
        // Only the ticked row survives: the icon deleted its own row and ignored the tick.
        Assert.Equal(roles[11], PortalClient.Sql($"SELECT `Id` FROM `PartnerSSORoles` WHERE `Partner Id`={partnerId};"));
    }

    /// <summary>
    /// Switching from a full template to a bare one must not carry the first template's values into
    /// the save.
    /// </summary>
    [Fact]
    public void The_template_editor_saves_a_template_chosen_after_another_with_its_own_empty_fields()
    {
        string domain = "tmplpick-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        // "S" and "Y" make a super admin, who alone reaches the template editor.
        PortalClient portal = new PortalClient(PortalClient.CreateAdmin(PortalClient.CreateTenant(domain), "super-" + domain, "S", "Y"));
        // Two templates: one with an SP login address and an attribute, one with neither.
        string[] templates = PortalClient.Sql($@"INSERT INTO `SSOApps` (`SSO App Name`,`SSO IdP Issuer`,`SSO Default SP Login URL`,`SSO Default Audience URI`,`SSO Default Assertion Consumer Service URL`,`SSO Default Attribute List Value Pairs`,`Stock App Id`,`SSO App Type`,`SSO Default Subject Type`,`SSO Default Subject Source`,`SSO Default Allowable Initiation`,`SSO Default Assertion Time Span HH MM SS`)
            VALUES ('Full {domain}','https://idp.example.test/one','https://one.example.test/login','https://one.example.test','https://one.example.test/acs','<?xml version=""1.0"" encoding=""UTF-8""?><Attributes><Attribute><name>mail</name><value>_email</value></Attribute></Attributes>',-1,0,0,0,0,'0:20:0'),
                   ('Bare {domain}','https://idp.example.test/two',NULL,'https://two.example.test','https://two.example.test/acs',NULL,-1,0,0,0,0,'0:20:0');
            SELECT `Id` FROM `SSOApps` WHERE `SSO App Name` LIKE '% {domain}' ORDER BY `Id`;").Split('\n');

        // The full one is shown, then the bare one chosen and saved: it keeps its empty address and gets no attribute.
        portal.Get("customizessoapptemplate.aspx");
        // Picking the full template fills the form with its SP login address.
        portal.Raise("ddlSSOApp", "", ("ddlSSOApp", templates[0]));
        Assert.Equal("https://one.example.test/login", portal.Value("tbxSSO_SP_Login_URL"));
        portal.Raise("ddlSSOApp", "", ("ddlSSOApp", templates[1]));
        // Picking the bare one clears that field instead of keeping the earlier value.
        Assert.Equal("", portal.Value("tbxSSO_SP_Login_URL"));
        // Saves the bare template as the form now shows it.
        portal.Click("btnAction");
        Assert.Contains("The data was saved.", portal.Messages());
        // CONCAT wraps the login URL in brackets, so [] means empty or NULL. The LIKE yields 0, so
        // the full template's mail attribute was not copied over.
        Assert.Equal("[]\t0", PortalClient.Sql($"SELECT CONCAT('[',IFNULL(`SSO Default SP Login URL`,''),']'), IFNULL(`SSO Default Attribute List Value Pairs`,'') LIKE '%<name>mail</name>%' FROM `SSOApps` WHERE `Id`={templates[1]};"));
    }

    /// <summary>
    /// A template made on ssoapps.aspx is listed there and can be edited in the older editor.
    /// </summary>
    [Fact]
    public void A_super_admin_adds_a_saml2_app_template_lists_it_and_edits_it_in_the_template_editor()
    {
        string domain = "tmpl-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        int partnerId = PortalClient.CreateTenant(domain);
        PortalClient portal = new PortalClient(PortalClient.CreateAdmin(partnerId, "super-" + domain, "S", "Y"));
        // The name carries the unique domain, so the row can be found by name later.
        string name = "Template " + domain;

        portal.Get("ssoapps.aspx");
        // Raised with no argument, hplNewCustomApp opens the form for a new custom template.
        portal.Raise("hplNewCustomApp");
        portal.Click("btnAction", ("tbxSSO_App_Name", name), ("tbxSSOIdPIssuer", "https://idp.example.test/meta"),
            ("tbxlSSO_Assertion_Consumer_Service_URL", "https://sp.example.test/acs"), ("tbxSSO_Audience_URI", "https://sp.example.test"));
        // Finds the new template's Id by its unique name.
        string id = PortalClient.Sql($"SELECT `Id` FROM `SSOApps` WHERE `SSO App Name`='{name}';");
        // The posted ACS address becomes the template's default; new templates get Stock App Id -1
        // and SSO App Type 0.
        Assert.Equal("https://sp.example.test/acs\t-1\t0", PortalClient.Sql($"SELECT `SSO Default Assertion Consumer Service URL`, `Stock App Id`, `SSO App Type` FROM `SSOApps` WHERE `Id`={id};"));

        portal.Get("ssoapps.aspx");
        // The list's grid keys include the new template.
        Assert.Contains(id, portal.GridKeys("GridApps"));

        // The older editor picks it from its list and saves a change.
        portal.Get("customizessoapptemplate.aspx");
        // The template is picked in the older editor's dropdown by its Id.
        portal.Raise("ddlSSOApp", "", ("ddlSSOApp", id));
        // The name shown proves the editor loaded this template.
        Assert.Equal(name, portal.Value("tbxSSO_App_Name"));
        portal.Click("btnAction", ("tbxSSO_SP_Login_URL", "https://sp.example.test/login"));
        // The change is written to the template's default SP login URL.
        Assert.Equal("https://sp.example.test/login", PortalClient.Sql($"SELECT `SSO Default SP Login URL` FROM `SSOApps` WHERE `Id`={id};"));
    }
}

/*
 * Exercises the SAML identity provider end to end, with a SiteClient browser session carrying
 * cookies between pages and the ServiceProvider helper building, signing and reading the SAML
 * messages. Most tests add a user with Idp.AddUser, register an app for it with new
 * ServiceProvider, then open a session either up front with Idp.SignIn or by letting a request
 * lead to SSOLogin.aspx. Each answer arrives as an auto-posting HTML form, which ReadPostForm
 * splits into target URL, parsed message and relay state. Some tests rewrite database rows through
 * Idp.Sql before sending, to shape roles, groups, phone or the registered ACS, and replay tests
 * post one body twice.
 */
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

namespace BeldeMex.Tests;

/// <summary>
/// The SAML identity provider of the 009 site, with the test as the service provider: SP- and IdP-initiated single
/// sign-on, single logout, metadata and health check. Every answer is checked against the metadata's certificate.
/// </summary>
public class SamlTests
{
    /// <summary>
    /// Used as the Destination of the logout requests; the wrong-destination test swaps it for
    /// another host to reach the audit path.
    /// </summary>
    private const string SloUrl = SiteClient.Site + "SAML/SLOService.aspx";

    /// <summary>The signing certificate the tenant's metadata publishes.</summary>
    private static X509Certificate2 MetadataCertificate()
    {
        // The certificate is ensured before meta/system is read, so signatures are checked against
        // the key the tenant currently publishes.
        ServiceProvider.EnsureIdpCertificate();
        return ServiceProvider.MetadataCertificate(new SiteClient().Get("meta/system"));
    }

    /// <summary>Signs LOGIN in on the sign-in page the site sent the browser to (password, then TOTP).</summary>
    private static void SignInHere(SiteClient site, string login)
    {
        // Fails straight away if the request did not lead to the sign-in page; the two postbacks
        // rely on the password step coming before the TOTP step, and unlike RelyingParty.SignIn no
        // domain field is sent.
        Assert.Contains("SSOLogin.aspx", site.Url);
        site.PostBack(("tbxUser_Name", login), ("tbxPassword", Idp.Password), ("btnLogin", "Log in"));
        site.PostBack(("tbxOTPPassword", Idp.Totp()), ("btnLogin", "Log in"));
    }

    private static XmlElement Child(XmlElement parent, string ns, string name)
    {
        // Searches all descendants, not only direct children, so a call on a Response can reach
        // the NameID inside its Assertion; First throws when nothing matches, which fails the
        // test.
        return parent.GetElementsByTagName(name, ns).Cast<XmlElement>().First();
    }

    [Fact]
    public void RedirectRequest_SignsInFirst_ThenPostsASignedResponseWithASignedAssertionToTheAcs()
    {
        var userId = Idp.AddUser("saml-redirect");
        // The attribute pairs give the assertion's mappings: "_email" and "_amr" are resolved per
        // user, while "Sales" is passed through as written.
        var sp = new ServiceProvider(userId, null, false, ("mail", "_email"), ("amr", "_amr"), ("dept", "Sales"));
        // a request whose encoded form holds "//" and "+": the sign-in must hand it back unchanged
        var request = sp.AuthnRequest(SiteClient.Site + "login/system");
        // Requests are regenerated until the redirect encoding of one holds both %2F%2F and %2B,
        // so the round trip through sign-in carries those escapes; the loop has no bound and ends
        // only when a new request encodes differently.
        while (!ServiceProvider.RedirectQuery(request, "state-1").Contains("%2F%2F") || !ServiceProvider.RedirectQuery(request, "state-1").Contains("%2B"))
        {
            request = sp.AuthnRequest(SiteClient.Site + "login/system");
        }
        var certificate = MetadataCertificate();

        // no session: the request waits while the user signs in, then is answered
        var site = new SiteClient();
        // With no session yet, this GET lands on the sign-in page while the request is kept for
        // after the sign-in.
        site.Get("login/system?" + ServiceProvider.RedirectQuery(request, "state-1"));
        SignInHere(site, "saml-redirect");
        // The message comes back only after both sign-in steps, so the answer is checked for the
        // request sent before sign-in.
        var (action, response, relayState) = ServiceProvider.ReadPostForm(site.Html);

        Assert.Equal(sp.Acs, action);
        Assert.Equal("state-1", relayState);
        var root = response.DocumentElement;
        Assert.Equal("Response", root.LocalName);
        Assert.True(ServiceProvider.SignatureVerifies(root, certificate));
        Assert.Equal(sp.Acs, root.GetAttribute("Destination"));
        // InResponseTo must equal the ID of the request sent before sign-in, which shows the kept
        // request, not a new one, was answered.
        Assert.Equal(request.DocumentElement.GetAttribute("ID"), root.GetAttribute("InResponseTo"));
        Assert.Equal("urn:oasis:names:tc:SAML:2.0:status:Success", Child(root, ServiceProvider.Protocol, "StatusCode").GetAttribute("Value"));

        var assertion = Child(root, ServiceProvider.Assertion, "Assertion");
        Assert.True(ServiceProvider.SignatureVerifies(assertion, certificate));
        Assert.Equal(ServiceProvider.IdpIssuer, Child(assertion, ServiceProvider.Assertion, "Issuer").InnerText);
        var nameId = Child(assertion, ServiceProvider.Assertion, "NameID");
        Assert.Equal("saml-redirect@localhost", nameId.InnerText);
        Assert.Equal("urn:oasis:names:tc:SAML:1.1:nameid-format:emailAddress", nameId.GetAttribute("Format"));
        var confirmation = Child(assertion, ServiceProvider.Assertion, "SubjectConfirmationData");
        Assert.Equal(sp.Acs, confirmation.GetAttribute("Recipient"));
        Assert.Equal(request.DocumentElement.GetAttribute("ID"), confirmation.GetAttribute("InResponseTo"));
        Assert.Equal(sp.Issuer + "/audience", Child(assertion, ServiceProvider.Assertion, "Audience").InnerText);
        Assert.NotEmpty(Child(assertion, ServiceProvider.Assertion, "AuthnStatement").GetAttribute("SessionIndex"));
        // The sign-in used a password and a TOTP, so the multi-factor class is expected here.
        Assert.Equal("https://refeds.org/profile/mfa", Child(assertion, ServiceProvider.Assertion, "AuthnContextClassRef").InnerText);

        // the attributes: a placeholder resolved, the amr list one value each, a literal as written
        var attributes = assertion.GetElementsByTagName("Attribute", ServiceProvider.Assertion).Cast<XmlElement>()
            .ToDictionary(a => a.GetAttribute("Name"), a => a.GetElementsByTagName("AttributeValue", ServiceProvider.Assertion).Cast<XmlElement>().Select(v => v.InnerText).ToArray());
        Assert.Equal(new[] { "saml-redirect@localhost" }, attributes["mail"]);
        // The amr mapping appears under the claims URI name rather than "amr", with each method as
        // its own AttributeValue.
        Assert.Equal(new[] { "pwd", "otp", "mfa" }, attributes["http://schemas.microsoft.com/claims/authnmethodsreferences"]);
        Assert.Equal(new[] { "Sales" }, attributes["dept"]);
    }

    [Fact]
    public void SignedPostRequest_FromASession_IsAnswered_AndItsReplayIsRefused()
    {
        var userId = Idp.AddUser("saml-post");
        var sp = new ServiceProvider(userId, 3, false);
        var certificate = MetadataCertificate();
        // A session exists before the POST, so the request is answered without a sign-in page.
        var site = Idp.SignIn("saml-post");
        // The body is built once and posted again below, so the replay carries the same request ID
        // and signature.
        var body = "SAMLRequest=" + WebUtility.UrlEncode(ServiceProvider.PostField(sp.Sign(sp.AuthnRequest(SiteClient.Site + "SAML/SSOService.aspx")))) + "&RelayState=post-state";

        var (_, answer) = site.Post("SAML/SSOService.aspx", body, "application/x-www-form-urlencoded");
        var (action, response, relayState) = ServiceProvider.ReadPostForm(answer);
        Assert.Equal(sp.Acs, action);
        Assert.Equal("post-state", relayState);
        Assert.True(ServiceProvider.SignatureVerifies(response.DocumentElement, certificate));
        var nameId = Child(response.DocumentElement, ServiceProvider.Assertion, "NameID");
        // Unlike the redirect test's e-mail NameID, this app receives a persistent NameID scoped
        // by its issuer.
        Assert.Equal("urn:oasis:names:tc:SAML:2.0:nameid-format:persistent", nameId.GetAttribute("Format"));
        Assert.Equal(sp.Issuer, nameId.GetAttribute("SPNameQualifier"));

        // the same request again: refused, nothing is sent
        var (_, replay) = site.Post("SAML/SSOService.aspx", body, "application/x-www-form-urlencoded");
        Assert.Contains("Authentication request has expired or already been processed.", replay);
        Assert.DoesNotContain("SAMLResponse", replay);
    }

    [Fact]
    public void TamperedSignedRequest_IsRefused()
    {
        var userId = Idp.AddUser("saml-tamper");
        var sp = new ServiceProvider(userId, null, false);
        var site = Idp.SignIn("saml-tamper");
        var request = sp.Sign(sp.AuthnRequest(SiteClient.Site + "SAML/SSOService.aspx"));
        // The ACS attribute is changed after signing, so the signature no longer covers the
        // request as sent.
        request.DocumentElement.SetAttribute("AssertionConsumerServiceURL", "https://evil.test/acs");

        var (_, answer) = site.Post("SAML/SSOService.aspx", "SAMLRequest=" + WebUtility.UrlEncode(ServiceProvider.PostField(request)), "application/x-www-form-urlencoded");

        // Only the absence of a SAMLResponse is checked; the page's error text is not.
        Assert.DoesNotContain("SAMLResponse", answer);
    }

    [Fact]
    public void Request_ForAnAppWithNoRegisteredAcs_IsNotAnswered()
    {
        var userId = Idp.AddUser("saml-no-acs");
        var sp = new ServiceProvider(userId, null, false);
        // Clearing the registered ACS leaves only the URL inside the request, which must not be
        // used.
        Idp.Sql($"UPDATE `PartnerSSOApps` SET `SSO Assertion Consumer Service URL`=NULL WHERE `Id`={sp.AppId};");
        var site = Idp.SignIn("saml-no-acs");

        var (_, answer) = site.Post("SAML/SSOService.aspx", "SAMLRequest=" + WebUtility.UrlEncode(ServiceProvider.PostField(sp.AuthnRequest(SiteClient.Site + "SAML/SSOService.aspx"))), "application/x-www-form-urlencoded");

        // the request's own ACS is not used in place of a registered one
        Assert.DoesNotContain("SAMLResponse", answer);
    }

    [Fact]
    public void Attributes_SingleRoleAndGroupAreTheUsersFirst_AndAMissingPhoneLeavesTheOthers()
    {
        var userId = Idp.AddUser("saml-attributes");
        // no phone; a second role and two groups, none marked primary_ / sso_
        Idp.Sql($@"UPDATE `PartnerUser` SET `Cell Phone`=NULL WHERE `Id`={userId};
              DELETE FROM `PartnerSSORoles` WHERE `Partner Id`=1 AND `Name`='zz-saml-attributes';
              INSERT INTO `PartnerSSORoles` (`Partner Id`,`Name`) VALUES (1,'zz-saml-attributes');
              INSERT INTO `PartnerSSORolesUsers` (`Partner Id`,`Role Id`,`Partner User Id`) VALUES (1,LAST_INSERT_ID(),{userId});
              DELETE FROM `PartnerGroups` WHERE `Partner Id`=1 AND `Group Name` IN ('saml-attributes-a','saml-attributes-b');
              INSERT INTO `PartnerGroups` (`Partner Id`,`Group Name`) VALUES (1,'saml-attributes-a');
              INSERT INTO `PartnerGroupsUser` (`Partner Id`,`Group Id`,`Partner User Id`) VALUES (1,LAST_INSERT_ID(),{userId});
              INSERT INTO `PartnerGroups` (`Partner Id`,`Group Name`) VALUES (1,'saml-attributes-b');
              INSERT INTO `PartnerGroupsUser` (`Partner Id`,`Group Id`,`Partner User Id`) VALUES (1,LAST_INSERT_ID(),{userId});");
        var sp = new ServiceProvider(userId, null, false, ("mail", "_email"), ("phone", "_phone"), ("role", "_ssorole"), ("group", "_group"));
        var site = Idp.SignIn("saml-attributes");

        // The launcher answers without any AuthnRequest, so its response is unsolicited.
        site.Get("SPLauncher.aspx?sid=" + sp.AppId);
        var assertion = Child(ServiceProvider.ReadPostForm(site.Html).Message.DocumentElement, ServiceProvider.Assertion, "Assertion");

        var attributes = assertion.GetElementsByTagName("Attribute", ServiceProvider.Assertion).Cast<XmlElement>()
            .ToDictionary(a => a.GetAttribute("Name"), a => a.GetElementsByTagName("AttributeValue", ServiceProvider.Assertion).Cast<XmlElement>().Select(v => v.InnerText).ToArray());
        Assert.Equal(new[] { "saml-attributes@localhost" }, attributes["mail"]);
        // A user with no phone still gets the phone attribute, with one empty value, and the other
        // attributes are unaffected.
        Assert.Equal(new[] { string.Empty }, attributes["phone"]);
        // the first of the user's roles and groups by name: the app's role-saml-..., then zz-saml-attributes
        Assert.Equal(new[] { "role-" + sp.Issuer.Substring("https://sp.test/".Length) }, attributes["role"]);
        Assert.Equal(new[] { "saml-attributes-a" }, attributes["group"]);
    }

    [Fact]
    public void ForceAuthn_SendsASignedInUserBackToSignIn()
    {
        var userId = Idp.AddUser("saml-force");
        var sp = new ServiceProvider(userId, null, false);
        var site = Idp.SignIn("saml-force");

        // ForceAuthn overrides the live session from Idp.SignIn, so the browser is sent to sign in
        // again instead of getting a response.
        site.Get("login/system?" + ServiceProvider.RedirectQuery(sp.AuthnRequest(SiteClient.Site + "login/system", forceAuthn: true), "s"));

        Assert.Contains("SSOLogin.aspx", site.Url);
    }

    [Fact]
    public void Launcher_SendsAnUnsolicitedSignedResponseWithTheAppsRelayState()
    {
        var userId = Idp.AddUser("saml-launch");
        var sp = new ServiceProvider(userId, 1, false);
        var certificate = MetadataCertificate();
        var site = Idp.SignIn("saml-launch");

        site.Get("SPLauncher.aspx?sid=" + sp.AppId);
        var (action, response, relayState) = ServiceProvider.ReadPostForm(site.Html);

        Assert.Equal(sp.Acs, action);
        // The relay state is the app's own, as no request carried one.
        Assert.Equal("https://sp.test/start", relayState);
        Assert.True(ServiceProvider.SignatureVerifies(response.DocumentElement, certificate));
        // An unsolicited response answers no request, so InResponseTo must be absent altogether.
        Assert.False(response.DocumentElement.HasAttribute("InResponseTo"));
        // Here the NameID is the login itself, unlike the e-mail form in the redirect test.
        Assert.Equal("saml-launch", Child(response.DocumentElement, ServiceProvider.Assertion, "NameID").InnerText);
    }

    [Fact]
    public void SignedLogoutRequest_EndsTheSession_AndIsAnsweredWithASignedLogoutResponse_OnceOnly()
    {
        var userId = Idp.AddUser("saml-slo");
        var sp = new ServiceProvider(userId, null, true);
        var certificate = MetadataCertificate();
        var site = Idp.SignIn("saml-slo");
        site.Get("SPLauncher.aspx?sid=" + sp.AppId);
        var assertion = Child(ServiceProvider.ReadPostForm(site.Html).Message.DocumentElement, ServiceProvider.Assertion, "Assertion");
        // The SessionIndex from the launcher's assertion ties the logout request to this session.
        var sessionIndex = Child(assertion, ServiceProvider.Assertion, "AuthnStatement").GetAttribute("SessionIndex");
        var body = "SAMLRequest=" + WebUtility.UrlEncode(ServiceProvider.PostField(sp.Sign(sp.LogoutRequest(SloUrl, "saml-slo@localhost", sessionIndex)))) + "&RelayState=bye";

        var (_, answer) = site.Post("SAML/SLOService.aspx", body, "application/x-www-form-urlencoded");
        var (action, response, relayState) = ServiceProvider.ReadPostForm(answer);

        // The LogoutResponse is posted to the service provider's logout URL, not to its ACS.
        Assert.Equal(ServiceProvider.LogoutUrl, action);
        Assert.Equal("bye", relayState);
        Assert.Equal("LogoutResponse", response.DocumentElement.LocalName);
        Assert.True(ServiceProvider.SignatureVerifies(response.DocumentElement, certificate));
        Assert.Equal(ServiceProvider.IdpIssuer, Child(response.DocumentElement, ServiceProvider.Assertion, "Issuer").InnerText);
        Assert.Equal("urn:oasis:names:tc:SAML:2.0:status:Success", Child(response.DocumentElement, ServiceProvider.Protocol, "StatusCode").GetAttribute("Value"));

        // signed out: the portal asks for sign-in again; the same request again is refused
        site.Get("default.aspx");
        Assert.Contains("SSOLogin.aspx", site.Url);
        // A fresh SiteClient carries no session cookie, so the refusal comes from the request
        // having been processed already, not from the session.
        var (_, replay) = new SiteClient().Post("SAML/SLOService.aspx", body, "application/x-www-form-urlencoded");
        Assert.Contains("Logout request has expired or already been processed.", replay);
    }

    [Fact]
    public void RedirectLogoutRequest_SignedInTheQuery_EndsTheSession_AndIsAnswered()
    {
        var userId = Idp.AddUser("saml-slo-redirect");
        var sp = new ServiceProvider(userId, null, false);
        var site = Idp.SignIn("saml-slo-redirect");
        site.Get("SPLauncher.aspx?sid=" + sp.AppId);
        var assertion = Child(ServiceProvider.ReadPostForm(site.Html).Message.DocumentElement, ServiceProvider.Assertion, "Assertion");
        var sessionIndex = Child(assertion, ServiceProvider.Assertion, "AuthnStatement").GetAttribute("SessionIndex");

        // RedirectQuery encodes the logout request with its relay state, and SignRedirectQuery
        // adds the signature to the query string, not inside the XML.
        site.Get("SAML/SLOService.aspx?" + sp.SignRedirectQuery(ServiceProvider.RedirectQuery(sp.LogoutRequest(SloUrl, "saml-slo-redirect@localhost", sessionIndex), "bye")));
        var (action, response, relayState) = ServiceProvider.ReadPostForm(site.Html);

        Assert.Equal(ServiceProvider.LogoutUrl, action);
        Assert.Equal("bye", relayState);
        Assert.Equal("urn:oasis:names:tc:SAML:2.0:status:Success", Child(response.DocumentElement, ServiceProvider.Protocol, "StatusCode").GetAttribute("Value"));
        site.Get("default.aspx");
        Assert.Contains("SSOLogin.aspx", site.Url);
    }

    [Fact]
    public void LogoutRequest_UnsignedWhereTheAppRequiresASignature_IsRefused_AndAWrongDestinationIsAudited()
    {
        var userId = Idp.AddUser("saml-slo-unsigned");
        var sp = new ServiceProvider(userId, null, true);
        var site = new SiteClient();

        // Sent unsigned to an app that needs signed logout requests; the name "x" and index
        // "_none" do not matter, as the signature check refuses it first.
        var (_, unsigned) = site.Post("SAML/SLOService.aspx", "SAMLRequest=" + WebUtility.UrlEncode(ServiceProvider.PostField(sp.LogoutRequest(SloUrl, "x", "_none"))), "application/x-www-form-urlencoded");
        Assert.Contains("Logout request must be signed.", unsigned);
        Assert.DoesNotContain("SAMLResponse", unsigned);

        // a request meant for another endpoint is recorded in the audit trail
        var (_, _) = site.Post("SAML/SLOService.aspx", "SAMLRequest=" + WebUtility.UrlEncode(ServiceProvider.PostField(sp.Sign(sp.LogoutRequest("https://other.test/slo", "x", "_none")))), "application/x-www-form-urlencoded");
        // IFNULL keeps a NULL Result or RequestData from making the whole CONCAT NULL, so the
        // issuer is matched in either column.
        Assert.NotEqual("0", Idp.Sql($"SELECT COUNT(*) FROM `PartnerUserAudit` WHERE `ResultCode`=9154 AND CONCAT(IFNULL(`Result`,''),IFNULL(`RequestData`,'')) LIKE '%{sp.Issuer}%';"));
    }

    [Fact]
    public void LocalLogout_EndsTheSession()
    {
        var userId = Idp.AddUser("saml-local-logout");
        var sp = new ServiceProvider(userId, null, false);
        var site = Idp.SignIn("saml-local-logout");
        site.Get("SPLauncher.aspx?sid=" + sp.AppId);

        // Local logout ends the session at the provider and sends no message to the app.
        site.Get("SAML/logout.aspx");
        Assert.Contains("You have been logged out.", site.Html);

        site.Get("default.aspx");
        Assert.Contains("SSOLogin.aspx", site.Url);
    }

    [Fact]
    public void Metadata_PublishesTheTenantsCertificate_AndHealthCheckAnswersOk()
    {
        ServiceProvider.EnsureIdpCertificate();
        // The stored value is compared as text with the X509Certificate element, so metadata must
        // publish the same Base64 form.
        var stored = Idp.Sql("SELECT `SSO Cert Public` FROM `PartnerSSOSettings` WHERE `Partner Id`=1;");

        var metadata = ServiceProvider.Load(new SiteClient().Get("meta/system"));

        Assert.Equal(ServiceProvider.IdpIssuer, metadata.DocumentElement.GetAttribute("entityID"));
        Assert.Equal(stored, metadata.GetElementsByTagName("X509Certificate", "http://www.w3.org/2000/09/xmldsig#")[0].InnerText);
        Assert.Equal(SiteClient.Site + "login/system", ((XmlElement)metadata.GetElementsByTagName("SingleSignOnService", "urn:oasis:names:tc:SAML:2.0:metadata")[0]).GetAttribute("Location"));
        // The health check is compared with its whole body, so anything besides "OK" fails.
        Assert.Equal("OK", new SiteClient().Get("HealthCheck.aspx"));
    }
}

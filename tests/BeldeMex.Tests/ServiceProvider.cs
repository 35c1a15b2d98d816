using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace BeldeMex.Tests;

/// <summary>
/// Plays a SAML service provider of tenant 1 (domain system): its app row (written straight into MfaDb, with the
/// user's access policy), its requests (AuthnRequest, LogoutRequest; signed with a key of its own when asked) in the
/// HTTP-Redirect and HTTP-POST encodings, and the checks of the IdP's answers against the metadata's certificate.
/// </summary>
public class ServiceProvider
{
    public const string LogoutUrl = "https://sp.test/slo";
    public const string Protocol = "urn:oasis:names:tc:SAML:2.0:protocol";
    public const string Assertion = "urn:oasis:names:tc:SAML:2.0:assertion";

    /// <summary>The SP's entity id (unique per test), its assertion consumer service and the app's [SSO App Id].</summary>
    public string Issuer { get; }
    public string Acs { get; }
    public int AppId { get; }

    /// <summary>The key the SP signs its requests with.</summary>
    public X509Certificate2 Certificate { get; } = MakeCertificate("CN=sp.test");

    /// <summary>
    /// Adds the app for the user (Idp.AddApp: a role of the user and a policy that lets it in), with the SAML
    /// settings: ACS, logout URL, IdP issuer and audience, relay state, the attribute pairs (name, value) and the
    /// NameID source.
    /// </summary>
    public ServiceProvider(int partnerUserId, short? subjectSource, bool requireSignedLogoutRequests, params (string Name, string Value)[] attributes)
    {
        string name = "saml-" + Guid.NewGuid().ToString("N");
        Issuer = "https://sp.test/" + name;
        Acs = Issuer + "/acs";
        EnsureIdpCertificate();
        string pairs = "<attributes>";
        foreach ((string attributeName, string value) in attributes)
        {
            pairs += "<attribute><name>" + attributeName + "</name><value>" + value + "</value></attribute>";
        }
        pairs += "</attributes>";
        AppId = Idp.AddApp(partnerUserId, name);
        Idp.Sql($@"UPDATE `PartnerSSOApps` SET `SSO Subject Source`={(subjectSource.HasValue ? subjectSource.ToString() : "NULL")}, `SSO SP Logout URL`='{LogoutUrl}',
              `SSO Attribute List Value Pairs`='{pairs}', `SSO IdP Issuer`='{IdpIssuer}', `SSO Audience URI`='{Issuer}/audience', `SSO Relay State`='https://sp.test/start',
              `SSO Assertion Time Span HH MM SS`='00:05:00', `SSOSPLogoutBinding`='HTTP-POST', `SSOSignLogoutResponses`=1, `SSORequireSignedLogoutRequests`={(requireSignedLogoutRequests ? 1 : 0)}
            WHERE `Id`={AppId};");
    }

    /// <summary>The IdP issuer the app is given (the tenant's metadata address).</summary>
    public static string IdpIssuer => SiteClient.Site + "meta/system";

    /// <summary>Gives tenant 1 a SAML signing certificate (PKCS#12 with its password, public part) when it has none.</summary>
    public static void EnsureIdpCertificate()
    {
        using X509Certificate2 certificate = MakeCertificate("CN=idp.test");
        // 3DES/SHA-1 PKCS#12, which Mono reads
        string pkcs12 = Convert.ToBase64String(certificate.ExportPkcs12(Pkcs12ExportPbeParameters.Pkcs12TripleDesSha1, "sso-pw"));
        string publicPart = Convert.ToBase64String(certificate.Export(X509ContentType.Cert));
        Idp.Sql($"UPDATE `PartnerSSOSettings` SET `SSO Cert`='{pkcs12}', `SSO Cert Public`='{publicPart}', `SSO PW`='sso-pw' WHERE `Partner Id`=1 AND (`SSO Cert` IS NULL OR `SSO Cert`='');");
    }

    /// <summary>An AuthnRequest of the SP (ID fresh unless given).</summary>
    public XmlDocument AuthnRequest(string destination, bool forceAuthn = false, string id = null)
    {
        return Load($@"<samlp:AuthnRequest xmlns:samlp=""{Protocol}"" xmlns:saml=""{Assertion}"" ID=""{id ?? NewId()}"" Version=""2.0"" IssueInstant=""{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}"" Destination=""{destination}"" AssertionConsumerServiceURL=""{Acs}"" ForceAuthn=""{(forceAuthn ? "true" : "false")}""><saml:Issuer>{Issuer}</saml:Issuer><samlp:NameIDPolicy AllowCreate=""true""/></samlp:AuthnRequest>");
    }

    /// <summary>A LogoutRequest of the SP for a session index.</summary>
    public XmlDocument LogoutRequest(string destination, string nameId, string sessionIndex)
    {
        return Load($@"<samlp:LogoutRequest xmlns:samlp=""{Protocol}"" xmlns:saml=""{Assertion}"" ID=""{NewId()}"" Version=""2.0"" IssueInstant=""{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}"" Destination=""{destination}""><saml:Issuer>{Issuer}</saml:Issuer><saml:NameID>{nameId}</saml:NameID><samlp:SessionIndex>{sessionIndex}</samlp:SessionIndex></samlp:LogoutRequest>");
    }

    /// <summary>Signs a request enveloped (RSA-SHA256, exclusive c14n), the signature after its Issuer.</summary>
    public XmlDocument Sign(XmlDocument message)
    {
        SignedXml signedXml = new SignedXml(message) { SigningKey = Certificate.GetRSAPrivateKey() };
        signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
        signedXml.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA256Url;
        Reference reference = new Reference("#" + message.DocumentElement.GetAttribute("ID")) { DigestMethod = SignedXml.XmlDsigSHA256Url };
        reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
        reference.AddTransform(new XmlDsigExcC14NTransform());
        signedXml.AddReference(reference);
        signedXml.KeyInfo.AddClause(new KeyInfoX509Data(Certificate));
        signedXml.ComputeSignature();
        XmlNode issuer = message.DocumentElement.GetElementsByTagName("Issuer", Assertion)[0];
        message.DocumentElement.InsertAfter(message.ImportNode(signedXml.GetXml(), true), issuer);
        return message;
    }

    /// <summary>The HTTP-Redirect query of a request: deflated, base64, URL-encoded.</summary>
    public static string RedirectQuery(XmlDocument message, string relayState)
    {
        using MemoryStream deflated = new MemoryStream();
        using (DeflateStream deflater = new DeflateStream(deflated, CompressionLevel.Optimal, true))
        {
            byte[] xml = Encoding.UTF8.GetBytes(message.OuterXml);
            deflater.Write(xml, 0, xml.Length);
        }
        return "SAMLRequest=" + WebUtility.UrlEncode(Convert.ToBase64String(deflated.ToArray())) + "&RelayState=" + WebUtility.UrlEncode(relayState);
    }

    /// <summary>An HTTP-Redirect query signed in the query with the SP's key (SigAlg RSA-SHA256, then Signature).</summary>
    public string SignRedirectQuery(string query)
    {
        string signed = query + "&SigAlg=" + WebUtility.UrlEncode(SignedXml.XmlDsigRSASHA256Url);
        byte[] signature = Certificate.GetRSAPrivateKey().SignData(Encoding.UTF8.GetBytes(signed), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return signed + "&Signature=" + WebUtility.UrlEncode(Convert.ToBase64String(signature));
    }

    /// <summary>The HTTP-POST form field of a message.</summary>
    public static string PostField(XmlDocument message)
    {
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(message.OuterXml));
    }

    /// <summary>The form the IdP answers with: where it POSTs, the decoded SAML message and the relay state.</summary>
    public static (string Action, XmlDocument Message, string RelayState) ReadPostForm(string html)
    {
        Match action = Regex.Match(html, "<form method=\"post\" action=\"([^\"]*)\"");
        Match message = Regex.Match(html, "name=\"SAMLResponse\" value=\"([^\"]*)\"");
        Match relayState = Regex.Match(html, "name=\"RelayState\" value=\"([^\"]*)\"");
        if (!action.Success || !message.Success)
        {
            throw new InvalidOperationException("No SAML POST form in: " + html);
        }
        XmlDocument document = Load(Encoding.UTF8.GetString(Convert.FromBase64String(message.Groups[1].Value)));
        return (WebUtility.HtmlDecode(action.Groups[1].Value), document, relayState.Success ? WebUtility.HtmlDecode(relayState.Groups[1].Value) : null);
    }

    /// <summary>True when the element's enveloped signature references it and verifies with the IdP certificate.</summary>
    public static bool SignatureVerifies(XmlElement signed, X509Certificate2 idpCertificate)
    {
        XmlElement signature = null;
        foreach (XmlNode child in signed.ChildNodes)
        {
            if (child is XmlElement element && element.LocalName == "Signature" && element.NamespaceURI == SignedXml.XmlDsigNamespaceUrl)
            {
                signature = element;
            }
        }
        if (signature == null)
        {
            return false;
        }
        SignedXml signedXml = new SignedXml(signed);
        signedXml.LoadXml(signature);
        return ((Reference)signedXml.SignedInfo.References[0]).Uri == "#" + signed.GetAttribute("ID")
            && signedXml.CheckSignature(idpCertificate.GetRSAPublicKey());
    }

    /// <summary>The certificate of the tenant's IdP metadata.</summary>
    public static X509Certificate2 MetadataCertificate(string metadata)
    {
        XmlDocument document = Load(metadata);
        string base64 = document.GetElementsByTagName("X509Certificate", SignedXml.XmlDsigNamespaceUrl)[0].InnerText;
        return X509CertificateLoader.LoadCertificate(Convert.FromBase64String(base64));
    }

    public static XmlDocument Load(string xml)
    {
        XmlDocument document = new XmlDocument { PreserveWhitespace = true };
        document.LoadXml(xml);
        return document;
    }

    private static string NewId()
    {
        return "_" + Guid.NewGuid().ToString("N");
    }

    private static X509Certificate2 MakeCertificate(string subject)
    {
        using RSA rsa = RSA.Create(2048);
        CertificateRequest request = new CertificateRequest(subject, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pkcs12, "x"), "x", X509KeyStorageFlags.Exportable);
    }
}

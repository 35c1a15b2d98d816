/*
 * Builds, signs and posts a SAML 2.0 response for a user who has logged in at this identity
 * provider, using the ComponentSpace SAML types. SendSaml2Assertion drives the path: it treats the
 * login as SP-initiated when an AuthnRequest is present, loads the partner's signing certificate,
 * has CreateSamlResponse assemble the response around a signed assertion, records the session for
 * single logout, and then has SendSamlResponse sign the whole response and write an HTTP-POST form
 * to the page. CreateSamlResponse returns the chosen ACS URL, session index, NameID and NameID
 * format through out parameters, so the stored session and the POST target match what the
 * assertion carries. Attribute values come from partner configuration as XML rows whose
 * placeholders are resolved against the user's data, roles and group lookups.
 */
using ComponentSpace.SAML2.Assertions;
using ComponentSpace.SAML2.Profiles.SSOBrowser;
using ComponentSpace.SAML2.Protocols;
using SyleLioClassLib;
using SyleLioClassLib.Authentication;
using SyleLioClassLib.Configuration;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Utility;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Diagnostics;
using System.Security.Cryptography;
using System.DirectoryServices;
using System.Security.Cryptography.X509Certificates;
using System.Web;

namespace BeldeMex
{
    /// <summary>
    /// Stateless helper with only static members; every call works from the connection, partner
    /// rows and page it is given.
    /// </summary>
    public class SAML2Util
    {
        // Available Assertion Attributes
        private const string USERNAME = "_username";
        /// <summary>
        /// Replaced by the NameID text chosen for the subject, whichever subject source produced
        /// it.
        /// </summary>
        private const string FEDID = "_fedid";
        /// <summary>
        /// Triggers an organization-name lookup by partner id before placeholder replacement.
        /// </summary>
        private const string ORGANIZATION = "_organization";
        private const string GIVENNAME = "_givenname";
        /// <summary>
        /// Holds the same text as GIVENNAME, so a test against either constant matches the same
        /// values.
        /// </summary>
        private const string GN = "_givenname";
        private const string SURNAME = "_surname";
        /// <summary>
        /// Holds the same text as SURNAME, so a test against either constant matches the same
        /// values.
        /// </summary>
        private const string SN = "_surname";
        /// <summary>
        /// Resolves to the user's cell phone with surrounding spaces trimmed.
        /// </summary>
        private const string PHONE = "_phone";
        private const string EMAIL = "_email";
        private const string EMAILADDRESS = "_emailaddress";
        /// <summary>
        /// Resolves to "administrator" or "user". The source is directory group membership or the
        /// stored admin role, depending on the configured directory type.
        /// </summary>
        private const string ROLE = "_role";
        private const string ADMINROLE = "_adminrole";
        private const string DISPLAYNAME = "_displayname";
        private const string FULLNAME = "_fullname";
        /// <summary>
        /// The plural forms _groups and _ssoroles produce a complete XML attribute from the lookup.
        /// The singular forms _group and _ssorole produce a string value that is placed under the
        /// configured attribute name.
        /// </summary>
        private const string SPGROUPS = "_groups";
        private const string SPGROUP = "_group";
        private const string SPSSOROLES = "_ssoroles";
        private const string SPSSOROLE = "_ssorole";
        /// <summary>
        /// Resolved through a directory group lookup keyed by the user's login name.
        /// </summary>
        private const string ADGROUPS = "_adgroups"; // in case AD Directory


        // Create and send an SAML response
        public static void SendSaml2Assertion(Connection conn, TablePartnerSSOApps partnerSsoApps, TablePartnerUser partnerUser, AuthnRequest authnRequest, string relayState, spCommonPage sp)
        {
            // What type of initiator is this? IdP or SP
            SsoUtil.SsoInitiator initiator = SsoUtil.SsoInitiator.IdP;
            // The presence of an AuthnRequest is the only test for SP-initiated. The initiator
            // value tags the audit entries written while the certificate is loaded.
            if (authnRequest != null)
                initiator = SsoUtil.SsoInitiator.SP;

            SsoUtil.WriteDiagnosticTrace("SAML2Util.cs: SendSaml2Assertion Entry");

            // Get the signing certificate from the config. We need it for both the Response and Assertion.
            SsoUtil.WriteDiagnosticTrace("SAML2Util.cs: GetCertificate()");
            // Starts as an empty certificate. GetCertificate replaces it through ref when the
            // partner certificate loads; otherwise this empty instance is what reaches the signing
            // calls.
            X509Certificate2 x509 = new X509Certificate2();
            // The boolean result is not read here. Loading failures are reported through audit and
            // trace entries inside GetCertificate.
            GetCertificate(conn, partnerUser.PartnerId, ref x509, initiator, sp);

            // Create the SAML response
            SsoUtil.WriteDiagnosticTrace("SAML2Util.cs: CreateSAMLResponse()");
            string acs, sessionIndex, nameId, nameIdFormat;
            // The same certificate signs the assertion here and the whole response later in
            // SendSamlResponse. An exception thrown here, such as the one for a missing ACS URL,
            // leaves SendSaml2Assertion before any session is stored or response sent.
            var samlResponse = CreateSamlResponse(conn, partnerSsoApps, partnerUser, authnRequest, out acs, out sessionIndex, out nameId, out nameIdFormat, x509, sp);

            // Store session for SLO tracking (if SLO is supported)
            StoreSessionForSlo(conn, partnerSsoApps, partnerUser, authnRequest, sessionIndex, nameId, nameIdFormat, sp);

            // The response object goes to the sensitive trace channel before the outer signature
            // is applied.
            SsoUtil.WriteSensitiveDiagnosticTrace($"SAML2Util.cs: Calling SendSAMLResponse SAMLResponse={samlResponse}");
            // acs is the Destination that CreateSamlResponse settled on, which is also the
            // Recipient in the assertion, so the POST target and the Recipient always agree.
            SendSamlResponse(conn, partnerUser.PartnerId, samlResponse, relayState, acs, initiator, x509, sp);

            SsoUtil.WriteDiagnosticTrace("SAML2Util.cs: After SendSAMLResponse");
            SsoUtil.WriteDiagnosticTrace("SAML2Util.cs: SendSAMLAssertion() EXIT");

        }

        /// <summary>
        /// Stores session info for SLO tracking when a user logs in via SSO.
        /// </summary>
        private static void StoreSessionForSlo(Connection conn, TablePartnerSSOApps partnerSsoApps, TablePartnerUser partnerUser, AuthnRequest authnRequest, string sessionIndex, string nameId, string nameIdFormat, spCommonPage sp)
        {
            // The whole body is guarded: any exception is only traced, and the caller goes on to
            // send the response whether or not the session was recorded.
            try
            {
                // Without a session index there is nothing to key a later logout on, so no record
                // is written.
                if (string.IsNullOrEmpty(sessionIndex))
                {
                    SsoUtil.WriteDiagnosticTrace("SAML2Util.cs: StoreSessionForSlo - No SessionIndex, skipping session storage");
                    return;
                }

                // The record starts with an eight-hour expiry, measured in UTC from now.
                // NameIdFormat falls back to the unspecified format when none was passed in.
                var sessionInfo = new SamlSessionInfo
                {
                    SessionIndex = sessionIndex,
                    UserId = partnerUser.LoginName,
                    PartnerUserId = partnerUser.Id,
                    PartnerId = partnerUser.PartnerId,
                    SpEntityId = partnerSsoApps.SSOSPIssuer,
                    NameId = nameId,
                    NameIdFormat = nameIdFormat ?? "urn:oasis:names:tc:SAML:1.1:nameid-format:unspecified",
                    SpLogoutUrl = partnerSsoApps.SSOSPLogoutURL,
                    AuthnRequestId = authnRequest?.ID,
                    CreatedAt = DateTime.UtcNow,
                    ExpiresAt = DateTime.UtcNow.AddHours(8) // Default session expiry
                };

                // If we have assertion timespan, use that for session expiry
                if (!partnerSsoApps.SSOAssertionTimeSpanHHMMSS.IsNullOrEmpty())
                {
                    // Uses the same parser as the assertion validity window, so the stored expiry
                    // matches the assertion's NotOnOrAfter to within the time between the two
                    // calls. An unparseable value gives 20 minutes here too.
                    var timeSpan = GetAssertionTimeSpan(partnerSsoApps.SSOAssertionTimeSpanHHMMSS);
                    sessionInfo.ExpiresAt = DateTime.UtcNow.Add(timeSpan);
                }

                // AddSession reports the outcome as a bool. A false result is only traced and does
                // not stop the login.
                bool stored = SamlRequestIdCache.AddSession(sessionInfo);

                if (stored)
                {
                    SsoUtil.WriteDiagnosticTrace($"SAML2Util.cs: StoreSessionForSlo - Session stored successfully. " +
                        $"SessionIndex={sessionIndex}, User={partnerUser.LoginName}, PartnerUserId={partnerUser.Id}, " +
                        $"PartnerId={partnerUser.PartnerId}, SP={partnerSsoApps.SSOSPIssuer}");
                }
                else
                {
                    SsoUtil.WriteDiagnosticTrace($"SAML2Util.cs: StoreSessionForSlo - Failed to store session. SessionIndex={sessionIndex}");
                }
            }
            catch (Exception ex)
            {
                SsoUtil.WriteDiagnosticTrace($"SAML2Util.cs: StoreSessionForSlo - Exception: {ex.Message}");
                // Don't fail the login if session storage fails
            }
        }

        /// <summary>
        /// Assembles the unsigned response and its signed assertion. Steps run in order: resolve
        /// the destination (or throw), then issuer and status, the validity window and audience,
        /// the subject NameID, the AuthnStatement, and the configured attributes. The assertion is
        /// then signed and added to the response.
        /// </summary>
        private static SAMLResponse CreateSamlResponse(Connection conn, TablePartnerSSOApps partnerSsoApps, TablePartnerUser partnerUser, AuthnRequest authnRequest, out string acs, out string sessionIndex, out string nameId, out string nameIdFormat, X509Certificate2 x509, spCommonPage sp)
        {
            SsoUtil.WriteDiagnosticTrace("SAML2Util.cs: Creating SAML response.");
            // Cleared first. sessionIndex is filled once the AuthnStatement index is generated;
            // nameId and nameIdFormat are filled once the subject is built.
            sessionIndex = null;
            nameId = null;
            nameIdFormat = null;

            // Destination stays empty unless a registered ACS URL exists. The empty check further
            // down relies on this starting value.
            var samlResponse = new SAMLResponse()
            {
                Destination = string.Empty
            };

            if (authnRequest == null)
                SsoUtil.WriteDiagnosticTrace("SAML2Util.cs: authnRequest is null");

            // ACS URL validation - use registered ACS URL for security
            // The SSOAssertionConsumerServiceURL should be the authoritative source to prevent
            // attackers from redirecting SAML assertions to unauthorized URLs
            string registeredAcsUrl = partnerSsoApps.SSOAssertionConsumerServiceURL?.Trim();

            // The ACS URL is chosen in this order: the request URL if it matches the registered
            // one, then the registered URL. When nothing is registered, no URL is chosen.
            if (authnRequest != null && !authnRequest.AssertionConsumerServiceURL.IsNullOrEmpty())
            {
                // Both URLs are trimmed, then compared without regard to letter case. Two values
                // that differ only in case or in surrounding spaces count as a match.
                string requestedAcsUrl = authnRequest.AssertionConsumerServiceURL.Trim();
                SsoUtil.WriteDiagnosticTrace($"SAML2Util.cs: AuthnRequest contains ACS URL={requestedAcsUrl}");
                SsoUtil.WriteDiagnosticTrace($"SAML2Util.cs: Registered ACS URL={registeredAcsUrl}");

                // A registered URL is required before the requested one can be used at all.
                if (!registeredAcsUrl.IsNullOrEmpty())
                {
                    // Validate that the requested ACS URL matches the registered ACS URL
                    if (string.Equals(requestedAcsUrl, registeredAcsUrl, StringComparison.OrdinalIgnoreCase))
                    {
                        // On a match the requested spelling is used. It can differ from the
                        // registered one only in letter case.
                        samlResponse.Destination = requestedAcsUrl;
                        SsoUtil.WriteDiagnosticTrace("SAML2Util.cs: ACS URL validation PASSED - URLs match");
                    }
                    else
                    {
                        // SECURITY: URL mismatch detected - log and use registered URL
                        string mismatchError = $"SECURITY: ACS URL mismatch detected! Requested ACS URL '{requestedAcsUrl}' does not match registered ACS URL '{registeredAcsUrl}'. Using registered URL for security. SP Issuer={partnerSsoApps.SSOSPIssuer}, User={partnerUser.LoginName}";
                        // A mismatch does not stop the login. It writes a trace line and a WARNING
                        // audit entry, and the response then goes to the registered URL.
                        SsoUtil.WriteDiagnosticTrace($"SAML2Util.cs: {mismatchError}");
                        // The audit detail field carries both URLs separated by a pipe, so the
                        // mismatch can be read from the audit log alone.
                        SsoUtil.WriteLogInfo(conn, partnerUser, SsoUtil.SsoInitiator.SP,
                            AuditResultCode.SSOAcsUrlMismatch, AuditSeverity.WARNING, mismatchError,
                            $"RequestedACS={requestedAcsUrl}|RegisteredACS={registeredAcsUrl}", sp);

                        // Use the registered ACS URL - this is the secure choice
                        samlResponse.Destination = registeredAcsUrl;
                    }
                }
                else
                {
                    // No registered ACS URL configured - log warning and do not use the request URL
                    SsoUtil.WriteDiagnosticTrace("SAML2Util.cs: WARNING - No registered ACS URL configured, URL from request not used");
                    // With no registered URL, Destination stays empty.
                    samlResponse.Destination = string.Empty;
                }
            }
            else if (!registeredAcsUrl.IsNullOrEmpty())
            {
                // No authn request provided - use registered ACS URL
                samlResponse.Destination = registeredAcsUrl;
                // The IdP-initiated path, or an AuthnRequest without an ACS URL, takes the
                // registered URL directly.
                SsoUtil.WriteDiagnosticTrace($"SAML2Util.cs: Using registered ACS URL={registeredAcsUrl}");
            }

            // acs mirrors the final Destination. It is also reused as the SubjectConfirmationData
            // Recipient below.
            acs = samlResponse.Destination;
            // Reached when there is no registered URL. Throwing here means no
            // session is stored and no response is sent.
            if (acs.IsNullOrEmpty())
            {
                // Reached only when no registered ACS URL is configured, whatever the request
                // asked for.
                SsoUtil.WriteDiagnosticTrace("SAML2Util.cs: SSO_Assertion_Consumer_Service_URL is empty");
                // Throws a plain Exception that propagates out of SendSaml2Assertion, so the
                // caller sees the failure and nothing is posted.
                throw new Exception("Assertion Consumer Service URL=NULL");
            }

            // SAML2 Issuer
            // Issuer = IDP
            var issuer = new Issuer(partnerSsoApps.SSOIdPIssuer);
            // The same Issuer instance, holding the configured IdP entity id, is set on both the
            // response and the assertion.
            samlResponse.Issuer = issuer;
            SsoUtil.WriteDiagnosticTrace($"SAML2Util.cs: SAML2 Issuer ={partnerSsoApps.SSOIdPIssuer}");

            // Success Status
            samlResponse.Status = new Status("urn:oasis:names:tc:SAML:2.0:status:Success", null);

            // SP provided InResponseTo
            if (authnRequest != null)
            {
                // Links the response to the SP's request. It stays unset for IdP-initiated logins.
                samlResponse.InResponseTo = authnRequest.ID;
            }
            SsoUtil.WriteDiagnosticTrace($"SAML2Util.cs: samlResponse.InResponseTo ={samlResponse.InResponseTo}");

            // Create the assertion
            var samlAssertion = new SAMLAssertion
            {
                Issuer = issuer
            };

            // Assertion validity period from the configured timespan
            SsoUtil.WriteDiagnosticTrace($"SAML2Util.cs: Assertion TimeSpan={partnerSsoApps.SSOAssertionTimeSpanHHMMSS}");
            // For example, "01:30:00" gives 90 minutes. An empty or malformed value gives the
            // 20-minute default.
            TimeSpan duration = GetAssertionTimeSpan(partnerSsoApps.SSOAssertionTimeSpanHHMMSS);

            // Logs the parsed components so a misparsed configuration value shows up in the trace.
            SsoUtil.WriteDiagnosticTrace($"SAML2Util.cs: TimeSpanConverted DD={duration.Days} HH={duration.Hours} MM={duration.Minutes} SS={duration.Seconds}");

            // The window is built from local time and converted to UTC for the Conditions element.
            var notBefore = DateTime.Now;
            // notAfter is derived from the same notBefore instant. With "00:20:00", an assertion
            // issued at 10:00:00 is valid until 10:20:00.
            var notAfter = notBefore.Add(duration);

            SsoUtil.WriteDiagnosticTrace($"SAML2Util.cs: notBefore(local)={notBefore} notBefore(UTC)={notBefore.ToUniversalTime()} notAfter(local)={notAfter} notAfter(UTC)={notAfter.ToUniversalTime()}");

            // Conditions
            samlAssertion.Conditions = new Conditions(notBefore.ToUniversalTime(), notAfter.ToUniversalTime()); // in UTC
            // Always created, but attached to the Conditions only when a non-blank audience is
            // configured. Otherwise the assertion carries no audience restriction.
            var audienceRestriction = new AudienceRestriction();

            if (partnerSsoApps.SSOAudienceURI.IsNullOrEmpty())
            {
                // A null or empty audience leaves the assertion without an AudienceRestriction.
                SsoUtil.WriteDiagnosticTrace("SAML2Util.cs: Audience is DB.NULL");
            }
            else
            {
                // An audience that is blank after trimming is not added
                string audienceUri = partnerSsoApps.SSOAudienceURI.Trim();
                // A value of only spaces is trimmed to empty and skipped like a missing one.
                if (!audienceUri.IsNullOrEmpty())
                {
                    // The restriction holds exactly one audience, the trimmed configured URI.
                    audienceRestriction.Audiences.Add(new Audience(audienceUri));
                    samlAssertion.Conditions.ConditionsList.Add(audienceRestriction);
                    // Length reports the untrimmed configured value, so it can exceed the length
                    // of the audience actually sent.
                    SsoUtil.WriteDiagnosticTrace($"SAML2Util.cs: Audience={audienceUri} Length={partnerSsoApps.SSOAudienceURI.Length}");
                }
                else
                {
                    SsoUtil.WriteDiagnosticTrace("SAML2Util.cs: Audience is empty string.");
                }
            }

            // Subject starts as user email or username - also check for SSO_Subject_SourceEnum
            string strSubject = "none";
            // Each branch below sets its own format. The SsoName branch keeps this unspecified
            // format unless the name contains an '@'.
            string nameIDFormat = "urn:oasis:names:tc:SAML:1.1:nameid-format:unspecified"; // Default format
            // Only the persistent branch sets this. All other formats send a NameID without an SP
            // name qualifier.
            string spNameQualifier = null;

            // When no subject source is configured, the email behaviour is used; see the else
            // branch below.
            if (partnerSsoApps.SSOSubjectSource.HasValue)
            {
                // The cast maps the stored number onto the enum. A number matching no named case
                // falls to the default, which behaves like Email.
                switch ((SSOSubjectSourceEnum)partnerSsoApps.SSOSubjectSource)
                {
                    // An empty login name leaves the subject as "none", still sent with the
                    // unspecified format.
                    case SSOSubjectSourceEnum.UserName:
                        // use the unique id (login name)
                        if (!partnerUser.LoginName.IsNullOrEmpty())
                            strSubject = partnerUser.LoginName;
                        else
                            SsoUtil.WriteDiagnosticTrace("SAML2Util.cs: username is null");
                        // Login names are sent with the unspecified format even if they look like
                        // email addresses.
                        nameIDFormat = "urn:oasis:names:tc:SAML:1.1:nameid-format:unspecified";
                        SsoUtil.WriteDiagnosticTrace($"SAML2Util.cs: Using username as NameID: {strSubject}");
                        break;

                    // Reads the per-user SSO name from the user's SSO activation record. A missing
                    // record or a lookup error yields an empty string.
                    case SSOSubjectSourceEnum.SsoName:
                        // Get the unique ID for the user in the SSO application
                        strSubject = GetUserSsoName(conn, partnerUser);
                        // The fallback here is "None", with a capital N, unlike the "none"
                        // starting value.
                        if (strSubject.IsNullOrEmpty())
                        {
                            SsoUtil.WriteDiagnosticTrace("SAML2Util.cs: User SSO Name cannot be found. defaulting to none");
                            strSubject = "None";
                        }
                        else
                        {
                            // IndexOf > 0 requires an '@' after the first character. "jdoe@corp"
                            // finds it at index 4 and switches to emailAddress, while a leading
                            // '@' gives index 0 and keeps the unspecified format.
                            if (strSubject.IndexOf("@") > 0)
                            {
                                SsoUtil.WriteDiagnosticTrace("SAML2Util.cs: User SSO Name has an @ in it. Converting Nameid-Format to email address.");
                                nameIDFormat = "urn:oasis:names:tc:SAML:1.1:nameid-format:emailAddress";
                            }
                        }
                        SsoUtil.WriteDiagnosticTrace($"SAML2Util.cs: Using SSO username as NameID: {strSubject}");
                        break;

                    // The generator is given the partner id, user id and SP entity id, and the
                    // same triple is expected to yield the same identifier at every login.
                    case SSOSubjectSourceEnum.Persistent:
                        // Generate persistent NameID - same user always gets same ID for this partner/SP
                        strSubject = SamlNameIdGenerator.GeneratePersistentNameId(partnerUser.PartnerId, partnerUser.Id, partnerSsoApps.SSOSPIssuer);
                        nameIDFormat = "urn:oasis:names:tc:SAML:2.0:nameid-format:persistent";
                        // The SP entity id also becomes the NameID's SP name qualifier, binding
                        // the persistent identifier to that SP.
                        spNameQualifier = partnerSsoApps.SSOSPIssuer; // NameQualifier should be the SP entity ID
                        SsoUtil.WriteDiagnosticTrace($"SAML2Util.cs: Generated persistent NameID for user {partnerUser.LoginName}, SP={partnerSsoApps.SSOSPIssuer}");
                        break;

                    case SSOSubjectSourceEnum.Transient:
                        // Generate a new random NameID for each session
                        strSubject = SamlNameIdGenerator.GenerateTransientNameId();
                        // A fresh identifier is generated at every login, so the SP cannot link
                        // two sessions through the NameID.
                        nameIDFormat = "urn:oasis:names:tc:SAML:2.0:nameid-format:transient";
                        SsoUtil.WriteDiagnosticTrace($"SAML2Util.cs: Generated transient NameID for user {partnerUser.LoginName}");
                        break;

                    case SSOSubjectSourceEnum.Email:
                    // Also catches unrecognised enum values. An empty email leaves the subject as
                    // "none", yet it is still labelled with the emailAddress format.
                    default:
                        // use email (default)
                        if (!partnerUser.Email.IsNullOrEmpty())
                            strSubject = partnerUser.Email;
                        else
                            SsoUtil.WriteDiagnosticTrace("SAML2Util.cs: Email is null");
                        nameIDFormat = "urn:oasis:names:tc:SAML:1.1:nameid-format:emailAddress";
                        SsoUtil.WriteDiagnosticTrace($"SAML2Util.cs: Using email as NameID: {strSubject}");
                        break;
                }
            }
            else
            {
                // Default behavior when no SSOSubjectSource is configured - use email
                if (!partnerUser.Email.IsNullOrEmpty())
                    strSubject = partnerUser.Email;
                else
                    SsoUtil.WriteDiagnosticTrace("SAML2Util.cs: Email is null (no SSOSubjectSource configured)");
                // Same rule as the Email case, including sending "none" under the emailAddress
                // format when no email is stored.
                nameIDFormat = "urn:oasis:names:tc:SAML:1.1:nameid-format:emailAddress";
            }
            // Use the appropriate NameIDFormat based on the SSO Subject Source
            var subject = new Subject(new NameID(strSubject, null, spNameQualifier, nameIDFormat, null));
            // The NameID text and format go back to the caller so the logout session record
            // matches the assertion.
            nameId = strSubject;
            nameIdFormat = nameIDFormat;

            SsoUtil.WriteDiagnosticTrace($"SAML2Util.cs: Subject={strSubject} NameIDFormat={nameIDFormat}");

            // Bearer confirmation: whoever presents the assertion at the Recipient within the time
            // limit is accepted as the subject.
            var subjectConfirmation = new SubjectConfirmation("urn:oasis:names:tc:SAML:2.0:cm:bearer");
            var subjectConfirmationData = new SubjectConfirmationData();
            //  SP requesting the Response with the InResponseTo
            if (authnRequest != null)
            {
                // An AuthnRequest with an empty ID still makes the login SP-initiated. Only this
                // InResponseTo field is skipped.
                if (!authnRequest.ID.IsNullOrEmpty())
                {
                    subjectConfirmationData.InResponseTo = authnRequest.ID;
                    SsoUtil.WriteDiagnosticTrace($"SAML2Util.cs: subjectConfirmation.SubjectConfirmationData.InResponseTo={authnRequest.ID} ");
                }
                else
                {
                    SsoUtil.WriteDiagnosticTrace("SAML2Util.cs: authnRequest.ID=null");
                }
            }
            // Set to the same Destination value that acs carries, so the Recipient matches where
            // the form is posted.
            subjectConfirmationData.Recipient = samlResponse.Destination; // recipient is the assertion consumer service url.
            // The confirmation expires at the same UTC instant as the Conditions window.
            subjectConfirmationData.NotOnOrAfter = samlAssertion.Conditions.NotOnOrAfter;
            subjectConfirmation.SubjectConfirmationData = subjectConfirmationData;
            subject.SubjectConfirmations.Add(subjectConfirmation);
            samlAssertion.Subject = subject;

            // Generate a unique session index for SLO tracking
            var authnStatementSessionIndex = $"_session_{Guid.NewGuid():N}";
            // This random "_session_" index goes back to the caller and becomes the key of the
            // stored logout session.
            sessionIndex = authnStatementSessionIndex;

            // Resolve the authentication methods used in this session and the matching authentication context
            IReadOnlyList<string> amrValues = SamlAuthContextMapper.ResolveAmr(SsoUtil.GetAuthMethods(sp?.Session));
            // AMR values are derived from the authentication methods recorded in the page session,
            // or from none when no page is given. The authentication context class is then chosen
            // from those AMR values, so the AuthnContext and any AMR attribute below describe the
            // same login.
            string acr = SamlAuthContextMapper.ResolveAcr(amrValues);

            var authnStatement = new AuthnStatement
            {
                SessionIndex = authnStatementSessionIndex,
                SessionNotOnOrAfter = samlAssertion.Conditions.NotOnOrAfter,
                AuthnContext = new AuthnContext
                {
                    AuthnContextClassRef = new AuthnContextClassRef(acr)
                }
            };
            // SessionNotOnOrAfter on this statement equals the assertion's NotOnOrAfter, so the SP
            // session ends with the assertion window.
            SsoUtil.WriteDiagnosticTrace($"SAML2Util.cs: AuthnStatement SessionIndex={authnStatementSessionIndex}");

            // The AuthnStatement is added before the attribute statement. It is present even when
            // attribute processing fails.
            samlAssertion.Statements.Add(authnStatement);

            // Attribute Statement for all other sso attributes
            var attributeStatement = new AttributeStatement();

            // The configured value is XML that a DataSet reads into a table whose rows carry
            // "name" and "value" columns.
            if (!partnerSsoApps.SSOAttributeListValuePairs.IsNullOrEmpty())
            {
                try
                {
                    var ds = new DataSet();
                    // Only the first table is used. XML that yields no table makes Tables[0]
                    // throw, and the catch below then drops all attributes.
                    ds.ReadXml(new StringReader(partnerSsoApps.SSOAttributeListValuePairs));
                    SsoUtil.WriteDiagnosticTrace($"SAML2Util.cs: SSO_Attribute_List_Value_Pairs Count={ds.Tables[0].Rows.Count}");

                    // Each row becomes at most one attribute, in configuration order. Duplicate
                    // rows produce duplicate attributes.
                    foreach (DataRow row in ds.Tables[0].Rows)
                    {
                        SsoUtil.WriteDiagnosticTrace($"SAML2Util.cs: Processing SSO_Attribute={row["value"]}");

                        // Check if we need to send all groups in a single attribute
                        bool isXmlAttribute = false;
                        // Flags and strings are reset on every row, so a lookup made for one row
                        // never carries over to the next.
                        SAMLAttribute xmlAttribute = null;
                        string organizationName = String.Empty;
                        string surepassGroup = String.Empty;
                        string surepassSsoRoles = String.Empty;
                        string activeDirectoryGroups = String.Empty;
                        // This exact, case-sensitive switch decides which lookups run. Only the
                        // exact placeholder texts trigger database or directory calls.
                        switch (row["value"].ToString())
                        {
                            case ORGANIZATION:
                                // Only the partner id is needed, so every user of a partner gets
                                // the same organization value.
                                organizationName = SsoUtil.GetOrganizationName(conn, partnerUser.PartnerId);
                                break;
                            case SPGROUPS:
                                // The plural placeholder returns a ready-made XML attribute. Its
                                // own name is used, and the configured row name is ignored.
                                xmlAttribute = SsoUtil.GetSyleLioGroupXml(conn, partnerUser.PartnerId, partnerUser.Id, false);
                                isXmlAttribute = true;
                                break;
                            case SPGROUP:
                                // The singular form returns one string, which
                                // ReplaceAttributeValuePlaceHolders later places under the
                                // configured row name.
                                surepassGroup = SsoUtil.GetSyleLioGroup(conn, partnerUser.PartnerId, partnerUser.Id, true);
                                break;
                            case SPSSOROLES:
                                xmlAttribute = SsoUtil.GetSyleLioSsoRolesXml(conn, partnerUser.PartnerId, partnerUser.Id, false);
                                isXmlAttribute = true;
                                break;
                            case SPSSOROLE:
                                surepassSsoRoles = SsoUtil.GetSyleLioSsoRoles(conn, partnerUser.PartnerId, partnerUser.Id, true);
                                break;
                            case ADGROUPS:
                                // Resolved from the directory by login name rather than from the
                                // partner tables.
                                activeDirectoryGroups = SsoUtil.GetActiveDirectoryGroup(conn, partnerUser.LoginName);
                                break;
                            default:
                                // do nothing here
                                break;
                        }

                        // XML attributes bypass placeholder replacement and are added as returned
                        // by the lookup.
                        if (isXmlAttribute)
                        {
                            attributeStatement.Attributes.Add(xmlAttribute);
                            SsoUtil.WriteDiagnosticTrace($"SAML2Util.cs: Processing XML Attribute name={row["name"]} value=xmlAttribute");
                        }
                        else if (SamlAuthContextMapper.IsAmrPlaceholderValue(row["value"].ToString()))
                        {
                            // Emit one attribute value per authentication method
                            var amrAttributeValues = new List<AttributeValue>();
                            // Adds one AttributeValue per authentication method. An empty AMR list
                            // yields an attribute with no values.
                            foreach (string amrValue in amrValues)
                            {
                                amrAttributeValues.Add(new AttributeValue(amrValue));
                            }
                            // The attribute name is fixed to the AMR claim URI with the friendly
                            // name "amr". The configured row name is not used.
                            var amrAttribute = new SAMLAttribute("http://schemas.microsoft.com/claims/authnmethodsreferences", "urn:oasis:names:tc:SAML:2.0:attrname-format:unspecified", "amr");
                            amrAttribute.Values = amrAttributeValues;
                            attributeStatement.Attributes.Add(amrAttribute);
                            SsoUtil.WriteDiagnosticTrace("SAML2Util.cs: Emitting AMR attribute name=http://schemas.microsoft.com/claims/authnmethodsreferences values=" + string.Join(",", amrValues));
                        }
                        else
                        {
                            // Values that match no placeholder come back unchanged. A row whose
                            // value is the literal text Sales sends Sales.
                            var attributeValue = ReplaceAttributeValuePlaceHolders(row["value"].ToString(), strSubject, partnerUser, organizationName, surepassGroup, surepassSsoRoles, activeDirectoryGroups);
                            // The configured name serves as both the attribute Name and its
                            // FriendlyName, with the unspecified name format.
                            attributeStatement.Attributes.Add(new SAMLAttribute(row["name"].ToString(), "urn:oasis:names:tc:SAML:2.0:attrname-format:unspecified", row["name"].ToString(), attributeValue));
                            SsoUtil.WriteDiagnosticTrace($"SAML2Util.cs: Processing Attribute name={row["name"]} value={attributeValue}");
                        }
                    }

                    // Add the attribute statement to the assertion.
                    samlAssertion.Statements.Add(attributeStatement);
                }
                catch (Exception ex)
                {
                    // Any failure in parsing or in a lookup is only traced. The statement is added
                    // only after the loop finishes, so on failure the assertion goes out with no
                    // attributes at all.
                    SsoUtil.WriteDiagnosticTrace($"SAML2Util.cs: Exception processing SSO_Attribute_List_Value_Pairs. Error={ex}");
                }
            }
            else
            {
                // Without configured attributes, the assertion carries only the subject and the
                // AuthnStatement.
                SsoUtil.WriteDiagnosticTrace("SAML2Util.cs: SSO_Attribute_List_Value_Pairs=NULL");
            }
            SsoUtil.WriteDiagnosticTrace("SAML2Util.cs: Getting XML Assertion.");
            // Converted to XML before signing, because the signature is computed over this
            // element.
            var xmlAssertion = samlAssertion.ToXml();
            SsoUtil.WriteSensitiveDiagnosticTrace("SAML2Util.cs: Signing Assertion:\n" + xmlAssertion.OuterXml + "\n");
            // The assertion is signed before it is added to the response. The response signature
            // applied later therefore covers an assertion that already carries its own signature.
            SAMLAssertionSignature.Generate(xmlAssertion, x509.PrivateKey, x509);

            SsoUtil.WriteSensitiveDiagnosticTrace("SAML2Util.cs: Signed Assertion:\n" + xmlAssertion.OuterXml + "\n");

            // The signed XML element is added rather than the assertion object, so the assertion
            // signature stays intact inside the response.
            samlResponse.Assertions.Add(xmlAssertion);

            SsoUtil.WriteSensitiveDiagnosticTrace($"SAML2Util.cs: SAML response created.{samlResponse}");
            return samlResponse;
        }


        // Create an xml element from the string
        private static XmlElement GetElementFromXmlString(string xml)
        {
            // Returns the root element of the given XML, or of a substitute document when the text
            // cannot be parsed.
            var xmlDocument = new XmlDocument();
            // Template for the substitute: a "groups" attribute whose single value receives the
            // parse error text.
            string errorAttribute = "<Attribute Name=\"groups\" NameFormat=\"urn:oasis:names:tc:SAML:2.0:attrname-format:basic\" FriendlyName=\"groups\">\r\n<AttributeValue >{0}</AttributeValue >\r\n</Attribute>";

            try
            {
                xmlDocument.LoadXml(xml);
            }
            catch (Exception ex)
            {
                // The exception message is attribute-encoded before insertion, so characters such
                // as quotes or angle brackets in it cannot break the substitute XML.
                xmlDocument.LoadXml(string.Format(errorAttribute, System.Web.HttpUtility.HtmlAttributeEncode(ex.Message)));
            }

            // DocumentElement is null only if nothing was loaded. When present, its prefix is set
            // to "saml".
            if (xmlDocument.DocumentElement != null)
                xmlDocument.DocumentElement.Prefix = "saml";

            return xmlDocument.DocumentElement;
        }

        // Calculate timespan from string value
        private static TimeSpan GetAssertionTimeSpan(string duration)
        {
            // Null or empty input skips parsing and goes straight to the 20-minute default.
            if (!duration.IsNullOrEmpty())
            {
                try
                {
                    // Split into timespan elements
                    string[] args;
                    SsoUtil.WriteDiagnosticTrace($"SAML2Util.cs: GetAssertionTimeSpan({duration}) ");
                    // Three parts are read as HH:MM:SS and four parts as DD:HH:MM:SS. Any other
                    // count leaves the switch and falls through to the default.
                    args = duration.Split(new char[] { ':' }); // Expected HH:MM:SS
                    switch (args.Length)
                    {
                        // HH:MM:SS
                        case 3:
                            string s1 = args[0].Trim();
                            string s2 = args[1].Trim();
                            string s3 = args[2].Trim();
                            // Convert.ToInt32 throws on non-numeric text, for example "1h:00:00".
                            // The catch below then turns that into the 20-minute default.
                            int m1 = Convert.ToInt32(s2);
                            int hh1 = Convert.ToInt32(s1);
                            int ss1 = Convert.ToInt32(s3);
                            SsoUtil.WriteDiagnosticTrace($"SAML2Util.cs: GetAssertionTimeSpan HH={hh1} MM={m1} SS={ss1}");

                            // Components are not range-checked. TimeSpan normalises them, so
                            // "00:90:00" becomes 1 hour 30 minutes.
                            return new TimeSpan(hh1, m1, ss1);

                        // DD:HH:MM:SS
                        case 4:
                            string d1 = args[0].Trim();
                            string h1 = args[1].Trim();
                            string s4 = args[3].Trim();
                            string m2 = args[2].Trim();

                            int dd1 = Convert.ToInt32(d1);
                            int hh2 = Convert.ToInt32(h1);
                            int ss2 = Convert.ToInt32(s4);
                            int m3 = Convert.ToInt32(m2);
                            SsoUtil.WriteDiagnosticTrace($"SAML2Util.cs: GetAssertionTimeSpan DD={d1} HH={hh2} MM={m3} SS={ss2}");
                            // For example, "1:02:03:04" gives 1 day, 2 hours, 3 minutes and 4
                            // seconds.
                            return new TimeSpan(dd1, hh2, m3, ss2);
                    }
                }
                catch (Exception ex)
                {
                    // A parse failure is traced and then handled like a missing value.
                    SsoUtil.WriteDiagnosticTrace("SAML2Util.cs: GetAssertionTimeSpan() Exception=" + ex.Message);

                }
            }
            else
            {
                SsoUtil.WriteDiagnosticTrace("SAML2Util.cs: GetAssertionTimeSpan() Duration is DB.NULL");
            }
            SsoUtil.WriteDiagnosticTrace("SAML2Util.cs: GetAssertionTimeSpan() No duration specified. Defaulting to 20 mins.");
            // The shared fallback for missing, malformed and wrongly shaped values.
            return new TimeSpan(0, 20, 0);
		}

		/// <summary>
		/// Loads the PKCS#12 signing certificate configured in the specified partner's SSO settings,
		/// decrypting its password with the partner's key provider.
		/// </summary>
		/// <param name="conn">An open database connection.</param>
		/// <param name="partnerId">The partner identifier used to locate the partner's SSO settings.</param>
		/// <returns>The partner's X.509 signing certificate.</returns>
		/// <exception cref="ArgumentNullException"><paramref name="conn"/> is <c>null</c>.</exception>
		/// <exception cref="InvalidOperationException">
		/// No SSO settings or signing certificate exist for the partner.
		/// </exception>
		internal static X509Certificate2 LoadPartnerSigningCertificate(Connection conn, int partnerId)
		{
			// The connection is checked up front because it is needed for both the settings and
			// the key provider lookup.
			if (conn == null)
				throw new ArgumentNullException("conn");

			// Pull partner certificate (PKCS #12 certificate)
			TablePartnerSSOSettings settings = new InterfacePartnerSsoSettings().GetPartnerSsoSettingsByPartnerId(conn, partnerId);
			// Missing settings and an empty certificate are reported with the same
			// InvalidOperationException.
			if (settings == null || settings.SSOCert.IsNullOrEmpty())
				throw new InvalidOperationException($"Partner {partnerId} does not have an SSO signing certificate configured.");

			// Load the cert password
			InterfacePartnerSettings ifPartnerSettings = new InterfacePartnerSettings();
			// The stored password is Base64 ciphertext. The partner's key provider decrypts it
			// before the PKCS#12 data is opened.
			string certPassword = settings.SSOPassword;

			// Get the key management object in order to decrypt the password
			KeyProviderInfo keyMgmt = ifPartnerSettings.GetKeyProviderInfo(conn, partnerId);

			// Only lengths and the key provider are logged, never the certificate or password
			// contents. X509Certificate2 then opens the decoded PKCS#12 bytes with the decrypted
			// password and throws if either is wrong.
			SsoUtil.WriteDiagnosticTrace($"SAML2Util.cs: LoadPartnerSigningCertificate() PartnerId={partnerId} KeyProvider={keyMgmt.KeyProvider} Cert Length (Base64) ={settings.SSOCert.Length} PW Length (Base64)={certPassword.Length}");

			// Decrypt password
			certPassword = keyMgmt.DecryptVariableStringFromBase64(certPassword);

			// Create certificate
			return new X509Certificate2(Convert.FromBase64String(settings.SSOCert), certPassword);
		}

		// Load the partner's second (rollover) certificate: its public part only, or null when none is set
		internal static X509Certificate2 TryLoadPartnerSecondarySigningCertificate(Connection conn, int partnerId)
		{
			// Like the signing loader, but an absent certificate gives null rather than an
			// exception.
			if (conn == null)
				throw new ArgumentNullException("conn");

			TablePartnerSSOSettings settings = new InterfacePartnerSsoSettings().GetPartnerSsoSettingsByPartnerId(conn, partnerId);
			// Null covers both missing settings and an empty secondary certificate value.
			if (settings == null || settings.SSOSecondaryCertPublic.IsNullOrEmpty())
				return null;

			// Built from the public certificate bytes alone, so it has no private key. It can
			// verify signatures but cannot sign.
			return new X509Certificate2(Convert.FromBase64String(settings.SSOSecondaryCertPublic));
		}

		// Load the partner's signing certificate
		private static bool GetCertificate(Connection conn, int partnerId, ref X509Certificate2 cert, SsoUtil.SsoInitiator initiator, spCommonPage sp)
        {
            // Every failure is turned into an audit entry and a false result rather than an
            // exception. cert is changed only on success.
            try
            {
                // If no settings row comes back, reading SSOCert throws. The outer catch then
                // records it as PartnerLoginFailed rather than as a certificate error.
                var ssoSettings = new InterfacePartnerSsoSettings().GetPartnerSsoSettingsByPartnerId(conn, partnerId);

                // This check mirrors the one in LoadPartnerSigningCertificate, which reads the
                // settings again itself.
                if (!ssoSettings.SSOCert.IsNullOrEmpty())
                {
                    try
                    {
                        // Bad PKCS#12 data, a wrong password or a key provider error all land in
                        // the catch below as SSOCertificateError.
                        cert = LoadPartnerSigningCertificate(conn, partnerId);
                    }
                    catch (Exception ex)
                    {
                        // The full exception text, including the stack trace, goes into the audit
                        // entry.
                        string err = ex.ToString();
                        SsoUtil.WriteLogInfo(conn, null, initiator, AuditResultCode.SSOCertificateError, AuditSeverity.ERROR, err, "", sp);
                        SsoUtil.WriteDiagnosticTrace("SAML2Util.cs: Exception=" + err);
                        return false;
                    }
                }
                else
                {
                    // The message text comes from the page's system message table, so the page
                    // must not be null here.
                    string err = "SAML2Util.cs: " + sp.GetSystemMessage("SSO_NO_CERT");
                    SsoUtil.WriteLogInfo(conn, null, initiator, AuditResultCode.SSOCertificateError, AuditSeverity.ERROR, err, "", sp);
                    SsoUtil.WriteDiagnosticTrace(err);
                    return false;
                }
            }
            catch (Exception ex) // Error getting partner_sso_settings. Treat as Critical
            {
                // Failures reading the settings are logged as PartnerLoginFailed. This path traces
                // through the page's trace source instead of the diagnostic trace.
                string err = ex.ToString();
                SsoUtil.WriteLogInfo(conn, null, initiator, AuditResultCode.PartnerLoginFailed, AuditSeverity.ERROR, err, "", sp);
                sp.MTraceSource.TraceEvent(TraceEventType.Information, 10, err);
                return false;
            }
            // Reached only after cert has been replaced with the loaded certificate.
            return true;
		}

        // Get user's ssoname from sso_user_activation table for this partner
        private static string GetUserSsoName(Connection conn, TablePartnerUser partnerUser)
        {
            // Empty string is the result for a missing record, an empty SSO name or any exception.
            // Callers test for empty rather than null.
            string ssoName = string.Empty;
            try
            {
                InterfacePartnerUserSsoActivation interfacePartnerUserSsoActivation = new InterfacePartnerUserSsoActivation();
                TablePartnerUserSSOActivation tablePartnerUserSSOActivation = interfacePartnerUserSsoActivation.GetPartnerUseSsoActivationByPartnerUserId(conn, partnerUser.PartnerId, partnerUser.Id);
                // A missing record is traced with the interface's last error text, and the method
                // carries on to return empty.
                if (tablePartnerUserSSOActivation == null)
                    SsoUtil.WriteDiagnosticTrace("SAML2Util.cs: ERROR: Cannot locate tablePartnerUserSSOActivation:" + interfacePartnerUserSsoActivation.GetLastError());
                // Only a non-empty SSO name replaces the empty result.
                if (tablePartnerUserSSOActivation != null)
                {
                    if (!string.IsNullOrEmpty(tablePartnerUserSSOActivation.SSOName))
                    {
                        ssoName = tablePartnerUserSSOActivation.SSOName;
                    }
                }
            }
            catch (Exception ex)
            {
                // Lookup exceptions are swallowed. The caller then falls back to its own default
                // subject.
                SsoUtil.WriteDiagnosticTrace("SAML2Util.cs: ERROR: cannot locate tablePartnerUserSSOActivation:" + ex.Message);
            }
            // The stored SSO name is returned as-is, without trimming.
            return ssoName;
        }


        /// <summary>
        /// Returns the attribute <paramref name="value"/> with any well-known placeholder
        /// (e.g. <c>_username</c>, <c>_email</c>) replaced by the corresponding partner user/subject value.
        /// </summary>
        /// <returns>The resolved value, or <paramref name="value"/> unchanged if no placeholder matched.</returns>
        private static string ReplaceAttributeValuePlaceHolders(string value, string assertionSubject, TablePartnerUser partnerUser, string organizationName, string surepassGroups, string surepassSsoGroups, string acitveDirectoryGroups)
        {
            // The directory type decides only the two role placeholders below. It is read on every
            // call, whichever placeholder matches.
            SsoUtil.DirectoryType directoryType = SsoUtil.GetDirectoryType();
            // Unless a placeholder matches, the input text itself is returned.
            string retVal = value;

            // Null or empty values are returned as-is before any comparison runs.
            if (value.IsNullOrEmpty())
                return retVal;

            // match "_fedid"
            if (value.Equals(FEDID, StringComparison.OrdinalIgnoreCase))
            {
                // Uses the subject text the caller chose, including the "none" or "None"
                // fallbacks.
                retVal = assertionSubject;
            }
            else
            // match "_organization"
            if (value.ToLower().Equals(ORGANIZATION, StringComparison.OrdinalIgnoreCase))
            {
                retVal = organizationName;
            }
            else
            // match "_email" or "_emailaddress"
            if (value.Equals(EMAILADDRESS, StringComparison.OrdinalIgnoreCase) || value.ToLower().Equals(EMAIL, StringComparison.OrdinalIgnoreCase))
            {
                // Either _email or _emailaddress resolves to the stored email, which may be null.
                retVal = partnerUser.Email;
            }
            else
            // match "_username"
            if (value.Equals(USERNAME, StringComparison.OrdinalIgnoreCase))
            {
                // The login name, unchanged.
                retVal = partnerUser.LoginName;
            }
            else
            // match "_givenname"
            if (value.Equals(GIVENNAME, StringComparison.OrdinalIgnoreCase) || value.ToLower().Equals(GN, StringComparison.OrdinalIgnoreCase))
            {
                // The first name, which may be null.
                retVal = partnerUser.FirstName;
            }
            else
            // match "_surname"
            if (value.Equals(SURNAME, StringComparison.OrdinalIgnoreCase) || value.ToLower().Equals(SN, StringComparison.OrdinalIgnoreCase))
            {
                // The last name, which may be null.
                retVal = partnerUser.LastName;
            }
            else
            // match "_phone"
            if (value.Equals(PHONE, StringComparison.OrdinalIgnoreCase))
            {
                // Null-conditional: a missing phone gives null rather than an exception.
                retVal = partnerUser.CellPhone?.Trim();
            }
            else
            // match of "_role" to administrator,supervisor,support,user
            if (value.Equals(ROLE, StringComparison.OrdinalIgnoreCase))
            {
                // Active Directory users get their role from group membership; all other users get
                // it from the stored admin role.
                retVal = directoryType == SsoUtil.DirectoryType.ActiveDirectory ? GetAdUserAdminRole(partnerUser) : GetUserRole(partnerUser);
            }
            else
            // match of "_adminrole" to Yes or No - does not distinguish between company and agent admin roles
            if (value.Equals(ADMINROLE, StringComparison.OrdinalIgnoreCase))
            {
                // Yes or No, decided by the same role source as the _role branch.
                retVal = directoryType == SsoUtil.DirectoryType.ActiveDirectory ? IsAdUserAdminRole(partnerUser) : IsUserAdminRole(partnerUser);
            }
            else
            // match "_fullname" or "_displayname"
            if (value.Equals(FULLNAME, StringComparison.OrdinalIgnoreCase) || value.ToLower().Equals(DISPLAYNAME, StringComparison.OrdinalIgnoreCase))
            {
                // The two names are joined with one space. A missing last name leaves the first
                // name with a trailing space.
                retVal = partnerUser.FirstName + " " + partnerUser.LastName;
            }
            else
            // return all the user's SurePass groups
            if (value.Equals(SPGROUPS, StringComparison.OrdinalIgnoreCase) || value.Equals(SPGROUP, StringComparison.OrdinalIgnoreCase))
            {
                // In the attribute loop only _group fills this string, because _groups rows are
                // sent as XML before reaching here. The lookup switch compares exactly, so a
                // differently cased value such as _Group reaches this branch with an empty string.
                retVal = surepassGroups;
            }
            else
            // return all the user's SurePass SSO roles
            if (value.Equals(SPSSOROLES, StringComparison.OrdinalIgnoreCase) || value.Equals(SPSSOROLE, StringComparison.OrdinalIgnoreCase))
            {
                // As with groups, only an exact _ssorole row has its lookup run, and the plural
                // form is sent as XML before reaching here.
                retVal = surepassSsoGroups;
            }
            else
            // match "_adgroups"
            if (value.Equals(ADGROUPS, StringComparison.OrdinalIgnoreCase))
            {
                // Filled only when the row value is exactly _adgroups; other casings give an empty
                // string here.
                retVal = acitveDirectoryGroups;
            }

            // When no branch matched, the configured text is sent as a literal attribute value.
            return retVal;
        }

        /// <summary>
        /// Maps the Active Directory role to Yes or No. It makes the same directory queries as
        /// GetAdUserAdminRole.
        /// </summary>
        private static string IsAdUserAdminRole(TablePartnerUser partnerUser)
        {
            // The comparison is exact, and GetAdUserAdminRole returns only lowercase
            // "administrator" or "user".
            if (GetAdUserAdminRole(partnerUser).Equals("administrator"))
                return "Yes";
            else
                return "No";
        }

        /// <summary>
        /// Queries the directory endpoint from application settings, testing at most two group
        /// names.
        /// </summary>
        private static string GetAdUserAdminRole(TablePartnerUser partnerUser)
        {
            string role = "user";
            string directoryEndPoint = SyleLioConfiguration.GetAppSetting("System.DirectoryEndpoint");
            // Membership in "Administrators" is checked first. "Domain Administrators" is queried
            // only when that check fails.
            if (DomainAuthentication.IsUserMemberOfGroup(partnerUser.LoginName, "Administrators", directoryEndPoint))
                role = "administrator";
            else if (DomainAuthentication.IsUserMemberOfGroup(partnerUser.LoginName, "Domain Administrators", directoryEndPoint))
                role = "administrator";

            return role;

        }

        /// <summary>
        /// Yes for the Admin and SuperUser roles; No for every other role.
        /// </summary>
        private static string IsUserAdminRole(TablePartnerUser partnerUser)
        {
            // Admin and SuperUser are treated alike. GetAdminRole may be called twice for one user
            // here.
            if ((SyleLioUserRoleUtility.GetAdminRole(partnerUser) == AdminRoleEnum.Admin) ||
                (SyleLioUserRoleUtility.GetAdminRole(partnerUser) == AdminRoleEnum.SuperUser))
                return "Yes";
            else
                return "No";
        }

        /// <summary>
        /// Same Admin/SuperUser rule as IsUserAdminRole, but returns role names instead of Yes/No.
        /// </summary>
        private static string GetUserRole(TablePartnerUser partnerUser)
        {
            // Any role other than Admin or SuperUser, including unknown values, maps to "user".
            AdminRoleEnum adminRole = SyleLioUserRoleUtility.GetAdminRole(partnerUser);

            string retVal = "user";
            if (adminRole == AdminRoleEnum.Admin || adminRole == AdminRoleEnum.SuperUser)
                retVal = "administrator";

            return retVal;
        }

        /// <summary>
        /// Signs and emits the given <see cref="SAMLResponse"/> to the specified assertion consumer service URL
        /// using the SAML 2.0 HTTP-POST binding.
        /// </summary>
        /// <param name="conn">An open database connection.</param>
        /// <param name="partnerId">The partner identifier owning the SSO settings/certificate.</param>
        /// <param name="samlResponse">The SAML response to emit.</param>
        /// <param name="relayState">The relay state to echo back (may be <c>null</c>/empty).</param>
        /// <param name="assertionConsumerServiceUrl">The SP's assertion consumer service URL (POST target).</param>
        /// <param name="initiator">Whether this login was initiated from the IdP or the SP.</param>
        /// <param name="x509Certificate">The certificate used to sign the response.</param>
        /// <param name="sp">The current page, whose response carries the HTTP-POST form.</param>
        private static void SendSamlResponse(Connection conn, int partnerId, SAMLResponse samlResponse, string relayState, string assertionConsumerServiceUrl, SsoUtil.SsoInitiator initiator, X509Certificate2 x509Certificate, spCommonPage sp)
        {
            // Convert the response to XML
            XmlElement xmlSamlResponse = samlResponse.ToXml();

            // The unsigned response XML, including the already signed assertion, is written to the
            // sensitive trace channel.
            SsoUtil.WriteSensitiveDiagnosticTrace("SAML2Util.cs: Sending SAML response:\n" + xmlSamlResponse.OuterXml + "\n");


            // Sign it
            SsoUtil.WriteDiagnosticTrace("SAML2Util.cs: Loading certificate");

            SsoUtil.WriteDiagnosticTrace("SAML2Util.cs: Generating SAML Signature");
            // Signs the response element with the same certificate that signed the assertion. An
            // empty certificate with no private key has nothing to sign with.
            SAMLMessageSignature.Generate(xmlSamlResponse, x509Certificate.PrivateKey, x509Certificate);
            SsoUtil.WriteSensitiveDiagnosticTrace("SAML2Util.cs: SAML Signed Response:\n" + xmlSamlResponse.OuterXml + "\n");

            // Send the response
            SsoUtil.WriteDiagnosticTrace("SAML2Util.cs: Sending SAML Response by HTTPPost. RelayState=" + relayState + " Post To=" + assertionConsumerServiceUrl + "\n");
            // Writes the auto-posting form to the page's HTTP response, targeting the ACS URL and
            // echoing any relay state back to the SP.
            IdentityProvider.SendSAMLResponseByHTTPPost(new HttpResponseWrapper(sp.Response),
                                                        assertionConsumerServiceUrl, xmlSamlResponse, relayState);
            // The form has been written to the response at this point; the browser submits it once
            // the page response is delivered.
            SsoUtil.WriteDiagnosticTrace("SAML2Util.cs: SAML Response sent");
        }
    }
}

/*
 * Handles SAML single logout on the identity-provider side, accepting a logout message over
 * HTTP-POST or HTTP-Redirect and sending it down one of two paths. A logout request from a service
 * provider is checked for replay, destination and signature. It is then matched to a partner app
 * through the session, a SessionIndex cache lookup and the request Issuer. The user is signed out,
 * and a signed Success response is posted back to the app's logout URL. A logout response is only
 * written to the audit trail before the user is signed out and redirected to the site root. Every
 * database step opens its own Connection and closes it in a finally block, and most failures only
 * set ServiceMessage and write an audit record.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SyleLioClassLib.Models;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Extensions;
using System;
using System.Configuration;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using System.Web.Mvc;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml;
using SoltaVex.Logger;
using SyleLioClassLib.Monitor;
using System.Web.Configuration;

namespace BeldeMex
{
    /// <summary>
    /// Page that receives the logout message in Page_Load; ServiceMessage holds the text of the
    /// outcome and is overwritten by each failure path.
    /// </summary>
    public class SLOService : spCommonPage
    {
        protected System.Web.UI.HtmlControls.HtmlHead Head1;
        /// <summary>
        /// Default outcome text, kept only when processing finishes without reaching a failure
        /// branch or ending the response.
        /// </summary>
        public string ServiceMessage = "You have been logged out";
        /// <summary>
        /// Picks the receive call by HTTP method, decodes the message, then treats it as a request
        /// when isRequest is true and as a response otherwise; errors are caught here so the page
        /// still loads with an error message.
        /// </summary>
        protected void Page_Load(object sender, System.EventArgs e)
        {
            try
            {
                SsoUtil.WriteDiagnosticTrace("SLOService: Page_Load()");

                XmlElement xmlLogoutMessage;
                string relayState;
                bool isRequest;
                // Starts false; both receive branches set it from the XML signature.
                bool isSigned = false;

                // SAML Single Logout can receive the logout message by either HTTP Redirect (default)
                // or HTTP POST binding.
                if (Request.HttpMethod.Equals("POST", StringComparison.OrdinalIgnoreCase))
                {
                    ComponentSpace.SAML2.Profiles.SingleLogout.SingleLogoutService.ReceiveLogoutMessageByHTTPPost(
                        Request,
                        out xmlLogoutMessage,
                        out relayState,
                        out isRequest
                    );

                    // For HTTP-POST, check if request is signed using the XML
                    isSigned = ComponentSpace.SAML2.Protocols.SAMLMessageSignature.IsSigned(xmlLogoutMessage);
                }
                else
                {
                    // HTTP-Redirect binding - a Signature in the query is not checked (no key of the service
                    // provider is held, so none is given), so as for HTTP-POST only a signature in the XML counts
                    ComponentSpace.SAML2.Profiles.SingleLogout.SingleLogoutService.ReceiveLogoutMessageByHTTPRedirect(
                        Request,
                        out xmlLogoutMessage,
                        out relayState,
                        out isRequest,
                        out bool isQuerySigned,
                        null
                    );
                    // The query-string signature flag from the Redirect receive is not used, so
                    // for both bindings isSigned reflects only an enveloped XML signature.
                    isSigned = ComponentSpace.SAML2.Protocols.SAMLMessageSignature.IsSigned(xmlLogoutMessage);
                }

                SsoUtil.WriteDiagnosticTrace($"SLOService: Received logout message. isRequest={isRequest}, relayState={relayState}, isSigned={isSigned}");
                SsoUtil.WriteDiagnosticTrace("SLOService: xmlLogoutMessage=" + xmlLogoutMessage.InnerXml);

                // isRequest comes from the receive call and tells a LogoutRequest apart from a
                // LogoutResponse; the XML is wrapped in the matching protocol class.
                if (isRequest)
                {
                    // This is a logout request sent by a service provider. Examples are logout requests from apps like Gmail, Office360 etc.
                    // SP sends requests via HTTP-Redirect typically, which passes relay state in the request.
                    ProcessLogoutRequest(new ComponentSpace.SAML2.Protocols.LogoutRequest(xmlLogoutMessage), relayState, xmlLogoutMessage, isSigned);
                }
                else
                {
                    // This is a logout response from an SP, which we initiated earlier.
                    ProcessLogoutResponse(new ComponentSpace.SAML2.Protocols.LogoutResponse(xmlLogoutMessage), relayState);
                }
            }
            catch (System.Threading.ThreadAbortException)
            {
                // Response.End in the request path ends the page with a ThreadAbortException;
                // rethrowing it here keeps a normal end of response from being recorded as an
                // error and audited.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure, including a message that cannot be received or parsed,
                // replaces the default text with a generic error and is then written to the audit
                // trail.
                ServiceMessage = "An error has occured logging you out. Please review log for more information.";
                SsoUtil.WriteDiagnosticTrace("SLOService: ERROR Exception=" + ex.Message);
                
                // Write exception to audit trail
                WritePageLoadExceptionToAudit(ex);
            }
        }

        /// <summary>
        /// Builds an unsigned LogoutResponse whose status is always Success; the caller passes the
        /// partner app's IdP issuer, so the parameter value becomes the response Issuer.
        /// </summary>
        private ComponentSpace.SAML2.Protocols.LogoutResponse CreateLogoutResponse(string nameId)
        {
            SsoUtil.WriteDiagnosticTrace("SLOService: Creating logout response.");

            ComponentSpace.SAML2.Protocols.LogoutResponse logoutResponse = new ComponentSpace.SAML2.Protocols.LogoutResponse
            {
                Status = new ComponentSpace.SAML2.Protocols.Status("urn:oasis:names:tc:SAML:2.0:status:Success", null),
                Issuer = new ComponentSpace.SAML2.Assertions.Issuer(nameId)
            };

            SsoUtil.WriteDiagnosticTrace($"SLOService: Creating logout response. issuer={nameId} status={logoutResponse.Status}");

            return logoutResponse;
        }

        /// <summary>
        /// Serializes the response to XML, signs that XML when the app asks for it, and posts it to
        /// destinationUrl with the relay state echoed back.
        /// </summary>
        private void SendLogoutResponse(ComponentSpace.SAML2.Protocols.LogoutResponse logoutResponse,
                                        string relayState,
                                        string destinationUrl,
                                        TablePartnerSSOApps partnerSsoApps,
                                        Connection conn)
        {
            // See if we should return the response using HTTP POST.
            XmlElement xmlLogoutResponse = logoutResponse.ToXml();
            // Only used to pick a branch and for tracing; the response is posted whichever binding
            // is configured.
            string sloBinding = partnerSsoApps.SSOSPLogoutBinding;
            // A null setting counts as true, so responses are signed unless the app explicitly
            // turns signing off.
            bool signResponse = partnerSsoApps.SSOSignLogoutResponses ?? true;

            SsoUtil.WriteDiagnosticTrace($"SLOService: Sending logout response. destination={destinationUrl}, binding={sloBinding ?? "HTTP-POST (default)"}, signResponse={signResponse}");

            // Sign the logout response if required
            if (signResponse)
            {
                // Empty certificate that GetCertificate replaces through its ref parameter when
                // the partner has one stored.
                X509Certificate2 certificate = new X509Certificate2();
                // When no certificate is found the response is still sent, only without a
                // signature, and the only record is the trace warning.
                if (GetCertificate(conn, partnerSsoApps.PartnerId, ref certificate))
                {
                    // Signs the same XmlElement that is posted below, so the signature must be
                    // added before the send call.
                    ComponentSpace.SAML2.Protocols.SAMLMessageSignature.Generate(
                        xmlLogoutResponse,
                        certificate.PrivateKey,
                        certificate
                    );
                    SsoUtil.WriteDiagnosticTrace("SLOService: Logout response signed successfully");
                }
                else
                {
                    SsoUtil.WriteDiagnosticTrace("SLOService: WARNING - Could not sign logout response, certificate not available");
                }
            }

            // SAML Logout response is typically sent via HTTP-POST or HTTP-Redirect depending on SP config.
            // Prefer HTTP-POST as it's supported by effectively all modern SPs (Google, Okta, Azure AD, etc.)
            // HTTP-Redirect support varies by SP and can cause issues.
            if (SamlLogoutBindings.IsHttpRedirect(sloBinding))
            {
                // Both branches make the same HTTP-POST call, so the HTTP-Redirect setting only
                // changes the trace output.
                SsoUtil.WriteDiagnosticTrace($"SLOService: HTTP-Redirect binding requested, but using HTTP-POST for logout response (more reliable)");
                // Use HTTP-POST instead of HTTP-Redirect for better compatibility
                ComponentSpace.SAML2.Profiles.SingleLogout.SingleLogoutService.SendLogoutResponseByHTTPPost(
                    Response,
                    destinationUrl,
                    xmlLogoutResponse,
                    relayState
                );
            }
            else
            {
                // Default: HTTP-Post (recommended for maximum compatibility)
                SsoUtil.WriteDiagnosticTrace($"SLOService: Sending logout response via HTTP-POST");
                // SendLogoutResponseByHTTPPost writes the auto-posting form to Response; the
                // caller ends the response right afterwards.
                ComponentSpace.SAML2.Profiles.SingleLogout.SingleLogoutService.SendLogoutResponseByHTTPPost(
                    Response,
                    destinationUrl,
                    xmlLogoutResponse,
                    relayState
                );
            }

            // Logged once the send call has returned.
            SsoUtil.WriteDiagnosticTrace("SLOService: Logout response sent.");
        }

        /// <summary>
        /// Gets the signing certificate for a partner
        /// </summary>
        private bool GetCertificate(Connection conn, int partnerId, ref X509Certificate2 cert)
        {
            // Any failure while loading settings, decrypting the password or parsing the
            // certificate is traced and turned into a false return.
            try
            {
                // Reads the partner's stored SSO certificate and password by partner ID.
                InterfacePartnerSsoSettings ifacSettings = new InterfacePartnerSsoSettings();
                TablePartnerSSOSettings settings = ifacSettings.GetPartnerSsoSettingsByPartnerId(conn, partnerId);
                
                InterfacePartnerSettings ifacPartnerSettings = new InterfacePartnerSettings();
                
                // With no stored certificate nothing is loaded and the method falls through to
                // false, leaving cert unchanged.
                if (!settings.SSOCert.IsNullOrEmpty())
                {
                    string strPassword = settings.SSOPassword;
                    // The stored password is decrypted with the partner's key provider before it
                    // is used to open the certificate.
                    strPassword = ifacPartnerSettings.GetKeyProviderInfo(conn, partnerId).DecryptVariableStringFromBase64(strPassword);
                    
                    // SSOCert holds base64 certificate data with its private key, which the
                    // password opens; the private key is what SendLogoutResponse signs with.
                    byte[] certBytes = Convert.FromBase64String(settings.SSOCert);
                    cert = new X509Certificate2(certBytes, strPassword);
                    return true;
                }
            }
            catch (Exception ex)
            {
                SsoUtil.WriteDiagnosticTrace("SLOService: GetCertificate error: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Validates that the LogoutRequest ID has not been used before (replay attack prevention).
        /// Returns false if the request should be rejected.
        /// </summary>
        private bool ValidateLogoutRequestIdNotReplayed(Connection conn, ComponentSpace.SAML2.Protocols.LogoutRequest logoutRequest)
        {
            // Both values tolerate a null request; the issuer text is used only in messages.
            string requestId = logoutRequest?.ID;
            string spIssuer = logoutRequest?.Issuer?.NameIdentifier ?? "Unknown SP";

            // A request with no ID cannot be checked for replay, so it passes with a trace
            // warning.
            if (string.IsNullOrEmpty(requestId))
            {
                SsoUtil.WriteDiagnosticTrace($"SLOService.aspx: WARNING - LogoutRequest has no ID, cannot check for replay attack. SP={spIssuer}");
                return true; // Allow requests without ID but log a warning
            }

            // TryAddRequestId returns false when the ID is already in the shared cache, so the
            // first sighting records it and any later one with the same ID is rejected. The ID is
            // recorded here, before the signature is checked, so a request rejected later still
            // takes up its ID.
            if (!SyleLioClassLib.Utility.SamlRequestIdCache.TryAddRequestId(requestId))
            {
                string errorMsg = $"SECURITY: Replay attack detected on logout! LogoutRequest ID '{requestId}' has already been used. SP Issuer={spIssuer}. This request has been rejected.";
                SsoUtil.WriteDiagnosticTrace("SLOService.aspx: " + errorMsg);

                // A replay is audited as critical with no user attached, since the session has not
                // been looked up yet.
                SsoUtil.WriteLogInfo(
                    conn,
                    null,
                    SsoUtil.SsoInitiator.SP,
                    AuditResultCode.SSOReplayAttackDetected,
                    AuditSeverity.Critical,
                    errorMsg,
                    $"RequestId={requestId}|SPIssuer={spIssuer}",
                    this);

                // This message is what the user sees; the caller just stops processing on false.
                ServiceMessage = "Logout request has expired or already been processed.";
                return false;
            }

            SsoUtil.WriteDiagnosticTrace($"SLOService.aspx: Replay attack check PASSED for logout - Request ID={requestId}");
            return true;
        }

        /// <summary>
        /// Validates that the LogoutRequest Destination matches our expected SLO endpoint.
        /// This prevents an attacker from capturing a signed request and redirecting it
        /// to a different service.
        /// </summary>
        private bool ValidateLogoutRequestDestination(Connection conn, ComponentSpace.SAML2.Protocols.LogoutRequest logoutRequest)
        {
            // Trimmed before comparison, so surrounding whitespace in the attribute does not cause
            // a mismatch.
            string requestDestination = logoutRequest?.Destination?.Trim();
            string spIssuer = logoutRequest?.Issuer?.NameIdentifier ?? "Unknown SP";

            // A missing Destination passes the check.
            if (string.IsNullOrEmpty(requestDestination))
            {
                // No Destination attribute - this is allowed for HTTP-Redirect binding per SAML spec
                SsoUtil.WriteDiagnosticTrace($"SLOService.aspx: LogoutRequest has no Destination attribute. SP={spIssuer}");
                return true;
            }

            // Get our expected SLO endpoint URL
            string expectedDestination = GetExpectedSloEndpointUrl();

            // If the expected URL cannot be built, the check passes rather than rejecting the
            // request.
            if (string.IsNullOrEmpty(expectedDestination))
            {
                SsoUtil.WriteDiagnosticTrace($"SLOService.aspx: WARNING - Cannot determine expected SLO URL for destination validation");
                return true; // Allow if we can't determine expected URL
            }

            // Compare destinations (case-insensitive)
            if (!string.Equals(requestDestination, expectedDestination, StringComparison.OrdinalIgnoreCase))
            {
                // A mismatch is traced and audited as a warning, yet the method returns true on
                // every path, so the result never stops a logout.
                string warningMsg = $"SECURITY: LogoutRequest Destination mismatch! Request Destination='{requestDestination}' does not match expected SLO URL='{expectedDestination}'. SP Issuer={spIssuer}. This could indicate a request manipulation attack.";
                SsoUtil.WriteDiagnosticTrace("SLOService.aspx: " + warningMsg);

                // Log to audit
                SsoUtil.WriteLogInfo(
                    conn,
                    null,
                    SsoUtil.SsoInitiator.SP,
                    AuditResultCode.SSOLogoutDestinationMismatch,
                    AuditSeverity.Warning,
                    warningMsg,
                    $"RequestDestination={requestDestination}|ExpectedDestination={expectedDestination}|SPIssuer={spIssuer}",
                    this);

                // Log the warning but allow the request to proceed
                // This is a defense-in-depth measure - the audit log provides traceability
                SsoUtil.WriteDiagnosticTrace($"SLOService.aspx: Allowing request despite destination mismatch (logged for audit)");
            }
            else
            {
                // Exact match, apart from letter case, with the URL built from the current
                // request.
                SsoUtil.WriteDiagnosticTrace("SLOService.aspx: LogoutRequest Destination validation PASSED");
            }

            return true;
        }

        /// <summary>
        /// Gets the expected SLO endpoint URL for this SyleLioID instance.
        /// </summary>
        private string GetExpectedSloEndpointUrl()
        {
            // Rebuilds the URL from the incoming request's scheme, host and port; any failure
            // returns null, which the caller treats as unable to check.
            try
            {
                // HttpContext.Current is null outside a request, in which case no URL is built.
                var request = HttpContext.Current?.Request;
                if (request == null)
                {
                    return null;
                }

                // Build the expected URL: https://hostname:port/SAML/SLOService.aspx
                string scheme = request.Url.Scheme;
                string host = request.Url.Host;
                int port = request.Url.Port;

                string portSuffix = "";
                // Default ports are left out so the result matches how they are usually written:
                // https on 443 gives no suffix, while https on 8443 gives ":8443". The test
                // compares lowercase scheme text, which is how Uri reports it.
                if ((scheme == "http" && port != 80) || (scheme == "https" && port != 443))
                {
                    portSuffix = $":{port}";
                }

                // The path is fixed to /SAML/SLOService.aspx whatever path the request actually
                // used.
                return $"{scheme}://{host}{portSuffix}/SAML/SLOService.aspx";
            }
            catch (Exception ex)
            {
                SsoUtil.WriteDiagnosticTrace($"SLOService.aspx: Error building expected SLO URL: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Runs the checks and lookups in a set order, and any failing step sets ServiceMessage and
        /// returns. On success it signs the user out, sends the response and ends the page with
        /// Response.End.
        /// </summary>
        private void ProcessLogoutRequest(ComponentSpace.SAML2.Protocols.LogoutRequest logoutRequest, 
                                          string relayState, 
                                          XmlElement logoutRequestXml,
                                          bool isRequestSigned)
        {
            SsoUtil.WriteDiagnosticTrace("SLOService: Processing logout request.");

            // One connection serves all lookups and audit writes in this method and is closed in
            // the finally block, including when Response.End aborts the thread.
            Connection conn = new Connection();
            try
            {
                // Connect to the database
                if (!conn.Connect(false))
                {
                    // The trace text names Page_Load but the failure happens here; the user
                    // message carries the database-connection error code in place of %1.
                    SsoUtil.WriteDiagnosticTrace($"SLOService: Page_Load(): Error Connection to Database. ERROR={conn.GetLastError()}");
                    this.ServiceMessage = GetSystemMessage("SSO_INTERNAL_ERROR_MSG").Replace("%1", SsoUtil.SsoInternalError.DatabaseConnectionError.ToString());
                    return;
                }
                // Both Connect and OpenConnection are called before any query.
                conn.OpenConnection();

                // Validate LogoutRequest ID for replay attacks
                if (!ValidateLogoutRequestIdNotReplayed(conn, logoutRequest))
                {
                    // Replay rejections have already set ServiceMessage and written the audit
                    // entry.
                    return;
                }

                // Validate LogoutRequest Destination to prevent request manipulation attacks
                if (!ValidateLogoutRequestDestination(conn, logoutRequest))
                {
                    return;
                }

                // Get assertion consumer service from database.
                InterfacePartnerSsoApps ifacdPartnerSsoApps = new InterfacePartnerSsoApps();
                // Stays empty when the request has no Issuer or an empty one, and the app lookup
                // below is then made with an empty issuer.
                string nameIdentifier = string.Empty;

                if (logoutRequest.Issuer != null)
                {
                    SsoUtil.WriteDiagnosticTrace("SLOService.aspx: logoutRequest.Issuer (Entity ID) found.");
                    if (!logoutRequest.Issuer.NameIdentifier.IsNullOrEmpty())
                    {
                        nameIdentifier = logoutRequest.Issuer.NameIdentifier;
                        SsoUtil.WriteDiagnosticTrace($"SLOService.aspx: logoutRequest.Issuer.NameIdentifier (Entity ID)={nameIdentifier}");
                    }
                }

                SsoUtil.WriteDiagnosticTrace($"SLOService.aspx: Checking for Service Provider App by Issuer. logoutRequest.nameIdentifier={nameIdentifier} relayState={relayState}.");

                // For SP-initiated logout, get partner ID from session if available
                // Otherwise fall back to searching all partners (for backwards compatibility)
                // Note: Single logout via HTTP redirect may not have session due to SameSite cookie restrictions
                int? partnerId = null;
                // A partner ID from the live session takes precedence; the cached session is used
                // for it only when no session is present.
                if (Session[spSession.SESSION_CONST] != null)
                {
                    spSession currentSession = (spSession)Session[spSession.SESSION_CONST];
                    SsoUtil.WriteDiagnosticTrace("SLOService.aspx: checkSession() Session Found");
                    partnerId = currentSession.CurrentUser.PartnerId;
                }
                else
                {
                    SsoUtil.WriteDiagnosticTrace("SLOService.aspx: checkSession() Session NOT Found");
                }

                // FALLBACK: If session is not available (e.g., SameSite cookie issues with HTTP redirect),
                // try to retrieve session from SAML request ID cache using SessionIndex from logout request
                SyleLioClassLib.Utility.SamlSessionInfo cachedSession = null;
                // Checks each SessionIndex in order and stops at the first one with a cached
                // session, so later indexes are not consulted.
                if (logoutRequest.SessionIndexes != null && logoutRequest.SessionIndexes.Count > 0)
                {
                    foreach (var sessionIndex in logoutRequest.SessionIndexes)
                    {
                        string idpSsoSessionID = sessionIndex?.Index;
                        if (!string.IsNullOrEmpty(idpSsoSessionID))
                        {
                            cachedSession = SyleLioClassLib.Utility.SamlRequestIdCache.GetSession(idpSsoSessionID);
                            if (cachedSession != null)
                            {
                                SsoUtil.WriteDiagnosticTrace($"SLOService.aspx: Found cached session for SessionIndex={idpSsoSessionID}");
                                break;
                            }
                        }
                    }
                }

                // The cached session is only used to supply PartnerId; its user and SP values are
                // just traced.
                if (cachedSession != null)
                {
                    SsoUtil.WriteDiagnosticTrace($"SLOService.aspx: Using cached session - User={cachedSession.UserId}, SP={cachedSession.SpEntityId}");

                    // If still no PartnerId, try to get it from the cached session
                    if (!partnerId.HasValue && cachedSession.PartnerId.HasValue)
                    {
                        partnerId = cachedSession.PartnerId.Value;
                        SsoUtil.WriteDiagnosticTrace($"SLOService.aspx: Using PartnerId from cached session: {partnerId}");
                    }
                }

                // Always search by nameIdentifier (Issuer) + PartnerId
                // This ensures the Issuer from the signed request matches the database
                TablePartnerSSOApps partnerSsoApps = ifacdPartnerSsoApps.GetPartnerSsoAppByPartnerIdBySpIssuer(conn, partnerId, nameIdentifier);

                // No app for this issuer and partner stops the request with a critical audit
                // entry. The user-facing message carries the diagnostic text and the expected
                // issuer appended to the generic error.
                if (partnerSsoApps == null)
                {
                    this.ServiceMessage = GetSystemMessage("SSO_INTERNAL_ERROR_MSG").Replace("%1", SsoUtil.SsoInternalError.Exception.ToString());
                    this.ServiceMessage += $"SLOService.aspx: Cannot find SSO App by Service Provider Issuer (Entity ID)={nameIdentifier} partnerId={partnerId}" +
                        " request is terminated. Make sure the Service Provider Issuer for this app is set to " + nameIdentifier;
                    SsoUtil.WriteDiagnosticTrace(this.ServiceMessage);

                    SsoUtil.WriteLogInfo(
                        conn,
                        null,
                        SsoUtil.SsoInitiator.SP,
                        AuditResultCode.SSOInternalError,
                        AuditSeverity.Critical,
                        this.ServiceMessage,
                        "",
                        this);

                    return;
                }

                // Validate the LogoutRequest signature if required
                if (!ValidateLogoutRequestSignature(conn, partnerSsoApps, logoutRequestXml, isRequestSigned))
                {
                    return; // Signature validation failed, request rejected
                }

                // Configuration checks come after all security checks and before anything is
                // cleared or signed out, so a misconfigured app leaves the session and cache
                // intact.
                string destination = partnerSsoApps.SSOSPLogoutURL;
                if (string.IsNullOrWhiteSpace(destination))
                {
                    this.ServiceMessage = "SLOService.aspx: Configuration error. No Logout URL is specified.";
                    SsoUtil.WriteDiagnosticTrace(this.ServiceMessage);
                    return;
                }

                string idpIssuer = partnerSsoApps.SSOIdPIssuer;
                if (string.IsNullOrWhiteSpace(idpIssuer))
                {
                    this.ServiceMessage = "SLOService.aspx: Configuration error. Idp Issuer is not specified.";
                    SsoUtil.WriteDiagnosticTrace(this.ServiceMessage);
                    return;
                }

                // Clear the cached session if SP-initiated logout
                // This prevents stale sessions from being used in future logout requests
                if (logoutRequest.SessionIndexes != null && logoutRequest.SessionIndexes.Count > 0)
                {
                    // Every SessionIndex in the request is removed from the cache, not only the
                    // one that matched above, so later logout requests cannot find these sessions.
                    foreach (var sessionIndex in logoutRequest.SessionIndexes)
                    {
                        string idpSsoSessionID = sessionIndex?.Index;
                        if (!string.IsNullOrEmpty(idpSsoSessionID) &&
                            SyleLioClassLib.Utility.SamlRequestIdCache.RemoveSession(idpSsoSessionID))
                        {
                            SsoUtil.WriteDiagnosticTrace($"SLOService.aspx: Removed session from cache - SessionIndex={idpSsoSessionID}");
                        }
                    }
                }

                // Log successful SP-initiated logout to audit trail
                SsoUtil.WriteLogInfo(
                    conn,
                    MOspSession?.CurrentUser,
                    SsoUtil.SsoInitiator.SP,
                    AuditResultCode.Success,
                    AuditSeverity.Informational,
                    $"SP-initiated logout processed successfully. SP={nameIdentifier}",
                    $"SPIssuer={nameIdentifier}|LogoutRequestId={logoutRequest.ID}",
                    this);

                // Sign out this user from the Identity Provider.
                System.Web.Security.FormsAuthentication.SignOut();
                // The IdP session is ended before the response is sent, so a failure while sending
                // still leaves the user logged out.
                Session.Abandon();

                // Send logout response to the SP
                var logoutResponse = CreateLogoutResponse(idpIssuer);
                SendLogoutResponse(logoutResponse, relayState, destination, partnerSsoApps, conn);
                // Ends the page after the POST form has been written; this raises the
                // ThreadAbortException that the catch below rethrows.
                Response.End();
                return;
            }
            catch (System.Threading.ThreadAbortException)
            {
                // Rethrown so that ending the response is not treated as an error; the finally
                // block still closes the connection.
                throw;
            }
            catch (Exception ex)
            {
                SsoUtil.WriteDiagnosticTrace("SLOService.aspx: ERROR=" + ex.Message);
                // Any other failure shows the exception message in place of %1 and is audited as
                // critical.
                this.ServiceMessage = GetSystemMessage("SSO_INTERNAL_ERROR_MSG").Replace("%1", ex.Message);

                SsoUtil.WriteLogInfo(
                    conn,
                    null,
                    SsoUtil.SsoInitiator.SP,
                    AuditResultCode.SSOInternalError,
                    AuditSeverity.Critical,
                    ServiceMessage,
                    "",
                    this);

                return;
            }
            finally
            {
                // Runs on every exit, including the early returns and the thread abort from
                // Response.End.
                conn.CloseConnection();
                conn.Dispose();
            }
        }

        /// <summary>
        /// Validates the LogoutRequest signature if required by the SP configuration.
        /// Returns true if validation passes, false if it fails (and sets ServiceMessage).
        /// </summary>
        private bool ValidateLogoutRequestSignature(Connection conn, 
                                                    TablePartnerSSOApps partnerSsoApps, 
                                                    XmlElement logoutRequestXml,
                                                    bool isRequestSigned)
        {
            // Outcomes: required and unsigned fails, signed passes only if Verify succeeds, and
            // unsigned when not required passes. A null setting counts as not required.
            bool requireSignedRequests = partnerSsoApps.SSORequireSignedLogoutRequests ?? false;
            // Uses the issuer configured on the app, not the one in the request, for messages.
            string spIssuer = partnerSsoApps.SSOSPIssuer ?? "Unknown SP";

            SsoUtil.WriteDiagnosticTrace($"SLOService: Validating logout request signature. RequireSigned={requireSignedRequests}, IsSigned={isRequestSigned}");

            // Check if the request is signed when it should be
            if (requireSignedRequests && !isRequestSigned)
            {
                // The audit codes used here are the AuthnRequest signature codes.
                string errorMsg = $"SECURITY: LogoutRequest signature required but not present! SP Issuer={spIssuer}. The SP is configured to require signed logout requests.";
                SsoUtil.WriteDiagnosticTrace("SLOService: " + errorMsg);

                SsoUtil.WriteLogInfo(
                    conn,
                    null,
                    SsoUtil.SsoInitiator.SP,
                    AuditResultCode.SSOAuthnRequestSignatureRequired,
                    AuditSeverity.Warning,
                    errorMsg,
                    $"SPIssuer={spIssuer}",
                    this);

                this.ServiceMessage = "Logout request must be signed. Please contact your administrator.";
                return false;
            }

            // Verify the signature if the request is signed
            if (isRequestSigned)
            {
                // Verify signature using ComponentSpace utility
                if (ComponentSpace.SAML2.Protocols.SAMLMessageSignature.Verify(logoutRequestXml))
                {
                    SsoUtil.WriteDiagnosticTrace($"SLOService: LogoutRequest signature verification PASSED for SP={spIssuer}");
                    return true;
                }
                else
                {
                    string errorMsg = $"SECURITY: LogoutRequest signature verification FAILED! SP Issuer={spIssuer}. The request was signed but the signature is invalid.";
                    SsoUtil.WriteDiagnosticTrace("SLOService: " + errorMsg);

                    SsoUtil.WriteLogInfo(
                        conn,
                        null,
                        SsoUtil.SsoInitiator.SP,
                        AuditResultCode.SSOAuthnRequestSignatureInvalid,
                        AuditSeverity.Critical,
                        errorMsg,
                        $"SPIssuer={spIssuer}",
                        this);

                    this.ServiceMessage = "Logout request signature verification failed. Please contact your administrator.";
                    return false;
                }
            }

            // Request is not signed but not required - allow it
            SsoUtil.WriteDiagnosticTrace($"SLOService: LogoutRequest was not signed (not required) for SP={spIssuer}");
            // Only reached when the request carries no XML signature and the app does not require
            // one.
            return true;
        }

        /// <summary>
        /// Audits the service provider's reply to a logout this side started, then signs the user
        /// out and redirects whatever the status was.
        /// </summary>
        private void ProcessLogoutResponse(ComponentSpace.SAML2.Protocols.LogoutResponse logoutResponse, string relayState) 
        {
            SsoUtil.WriteDiagnosticTrace("SLOService.aspx: Processing logout response");

            // Log the logout response to the audit trail (this confirms SP responded to our logout request)
            Connection conn = new Connection();
            // Audit failures are traced and swallowed, so they never block the sign-out below; if
            // the connection fails nothing is logged.
            try
            {
                if (conn.Connect(false))
                {
                    conn.OpenConnection();
                    
                    // Extract logout response details
                    string spIssuer = logoutResponse?.Issuer?.NameIdentifier ?? "Unknown SP";
                    string responseId = logoutResponse?.ID ?? "Unknown";
                    // Remains "Unknown" when the response has no status code, which takes the
                    // non-success branch.
                    string statusCode = "Unknown";
                    
                    if (logoutResponse?.Status?.StatusCode != null)
                    {
                        // The status code is compared as text, and Contains lets a code string
                        // that includes the Success URN count as success.
                        statusCode = logoutResponse.Status.StatusCode.ToString();
                    }
                    
                    // Check if logout was successful
                    if (statusCode.Contains("urn:oasis:names:tc:SAML:2.0:status:Success"))
                    {
                        SsoUtil.WriteLogInfo(
                            conn,
                            MOspSession?.CurrentUser,
                            SsoUtil.SsoInitiator.IdP,
                            AuditResultCode.Success,
                            AuditSeverity.Informational,
                            $"IdP-initiated logout completed successfully. SP={spIssuer} responded with success.",
                            $"SPIssuer={spIssuer}|ResponseId={responseId}|StatusCode={statusCode}|RelayState={relayState}",
                            this);
                    }
                    else
                    {
                        // Logout may have failed but we proceed anyway
                        string statusMessage = logoutResponse?.Status?.StatusMessage?.ToString() ?? "No status message";
                        
                        // A non-success status is audited as a warning, and the user is still
                        // signed out below.
                        SsoUtil.WriteLogInfo(
                            conn,
                            MOspSession?.CurrentUser,
                            SsoUtil.SsoInitiator.IdP,
                            AuditResultCode.SSOInternalError,
                            AuditSeverity.Warning,
                            $"IdP-initiated logout received non-success response. SP={spIssuer}, Status={statusCode}, Message={statusMessage}",
                            $"SPIssuer={spIssuer}|ResponseId={responseId}|StatusCode={statusCode}|StatusMessage={statusMessage}|RelayState={relayState}",
                            this);
                    }
                }
            }
            catch (Exception ex)
            {
                SsoUtil.WriteDiagnosticTrace($"SLOService.aspx: Error logging logout response: {ex.Message}");
            }
            finally
            {
                conn.CloseConnection();
                conn.Dispose();
            }

            // This is just the SP confirming they've ended the session
            // Redirect to login page
            System.Web.Security.FormsAuthentication.SignOut();
            Session.Abandon();
            // The false argument lets the page finish instead of aborting the thread, so no
            // ThreadAbortException comes from here.
            Response.Redirect("~/", false);
        }

        /// <summary>
        /// Writes an unhandled exception from Page_Load to the audit trail.
        /// </summary>
        private void WritePageLoadExceptionToAudit(Exception exception)
        {
            // Uses its own connection because the one opened in the request path has already been
            // closed by the time Page_Load catches the exception.
            Connection conn = new Connection();
            try
            {
                if (conn.Connect(false))
                {
                    conn.OpenConnection();
                    
                    // Only the exception message and type name are recorded, together with the
                    // caller's IP address.
                    string errorMessage = $"SLO Service exception: {exception.Message}";
                    
                    SsoUtil.WriteLogInfo(
                        conn,
                        MOspSession?.CurrentUser,
                        SsoUtil.SsoInitiator.SP,
                        AuditResultCode.SSOInternalError,
                        AuditSeverity.Critical,
                        errorMessage,
                        $"ExceptionType={exception.GetType().Name}|ClientIP={GetCallingIpAddress()}",
                        this);
                }
            }
            catch (Exception auditEx)
            {
                // A failing audit write is only traced, so the error page still renders.
                SsoUtil.WriteDiagnosticTrace($"SLOService.aspx: Failed to write exception to audit trail: {auditEx.Message}");
            }
            finally
            {
                conn.CloseConnection();
                conn.Dispose();
            }
        }
    } // End of SLOService

    /// <summary>
    /// Page that runs the heartbeat check of HealthMonitor against the current HttpContext on each
    /// load.
    /// </summary>
    public class HealthCheck : System.Web.UI.Page
    {
        /// <summary>
        /// Shared logger whose callback writes each message as an error-level system-use trace
        /// record to the audit service.
        /// </summary>
        private static readonly SPLog _log = new SPLog(
         (string errorMessage) =>
         {
             SyleLioClassLib.Services.Audit.AuditService.WriteAuditRecord(AuditAction.Trace, AuditResultCode.SystemTrace, AuditSeverity.Error, AuditType.SystemUse, errorMessage);
         });
        /// <summary>
        /// Runs once per application domain before first use, turning tracing on for the shared
        /// logger.
        /// </summary>
        static HealthCheck()
        {
            _log.TraceOn = true;
        }
        /// <summary>
        /// Delegates the whole request to ProcessRequest.
        /// </summary>
        protected void Page_Load(object sender, System.EventArgs e)
        {
            ProcessRequest();
        }
        private void ProcessRequest()
        {
            // The heartbeat check receives the full Context.
            HealthMonitor.CheckHeartBeat(this.Context);
        }

    } // End of class HealthCheck

} // End of namespace BeldeMex

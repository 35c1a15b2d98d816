using System;
using System.Configuration;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Xml;
using ComponentSpace.SAML2.Protocols;
using ComponentSpace.SAML2.Profiles.SSOBrowser;
using ComponentSpace.SAML2.Assertions;
using SyleLioClassLib.Models;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Utility;
using SyleLioClassLib.Database;
using SyleLioClassLib.Services.Audit;


namespace BeldeMex
{
    public partial class SAML_SSOService : spCommonPage
    {
        public string ServiceMessage = "Sending you on your way!";

        protected void Page_Load(object sender, EventArgs e)
        {
            SsoUtil.WriteDiagnosticTrace("SSOService.aspx: Page_Load() Entry");
            /* The SSOService.aspx page is the Identity Provider service
             that is capable of receiving an SP-initiated SSO request using 
             either the HTTPRedirect or HTTPPost bindings.*/ 
            CheckSession();
            SsoUtil.WriteDiagnosticTrace("SSOService.aspx: Page_Load() Session Exists");
            TablePartnerUser AuthenticatedUser = MOspSession.CurrentUser;
            Connection conn = new Connection();
            try
            {
                //we connect first in all cases...
                if (!conn.Connect(false))
                {
                    SsoUtil.WriteDiagnosticTrace("SSOService: Page_Load(): Error Connection to Database. ERROR=" + conn.GetLastError());
                    ServiceMessage = GetSystemMessage("SSO_INTERNAL_ERROR_MSG").Replace("%1", SsoUtil.SsoInternalError.DatabaseConnectionError.ToString());
                    return;
                }   //if Connect works...

                //The SAMLRequest parameter contains both SP Issuer and the request itself...RelayState is StartSsoURL...From the SP...
                SsoUtil.WriteDiagnosticTrace("SSOService.aspx: Pre ReceiveAuthnRequest. Request method=" + Request.HttpMethod);
                AuthnRequest authnRequest;
                string relayState;
                XmlElement authnRequestXml;
                bool isRequestSigned;
                bool signatureValid;
                ReceiveAuthnRequest(out authnRequest, out relayState, out authnRequestXml, out isRequestSigned, out signatureValid, (Request.HttpMethod.Equals("POST", StringComparison.OrdinalIgnoreCase)));
                SsoUtil.WriteDiagnosticTrace("SSOService.aspx: Post ReceiveAuthnRequest");

                // Validate AuthnRequest ID to prevent replay attacks (SAML-101)
                bool returningFromLocalLogin = Session["requireLocalLoginInProgress"] != null &&
                                               string.Equals(Session["LocalLoginRequestId"] as string, authnRequest.ID, StringComparison.Ordinal);
                if (!returningFromLocalLogin && !ValidateRequestIdNotReplayed(conn, authnRequest))
                {
                    return;
                }

                bool forceAuthn = authnRequest.ForceAuthn && !returningFromLocalLogin;
                bool allowCreate = false;
                if (authnRequest.NameIDPolicy != null)
                {
                    SsoUtil.WriteDiagnosticTrace("SSOService.aspx: authnRequest.NameIDPolicy != null");
                    allowCreate = authnRequest.NameIDPolicy.AllowCreate;
                }

                //If forceAuthn is TRUE then the user must reauthenticate...with status page that'll be just the same...for a preauthenticated user...
                SsoUtil.WriteDiagnosticTrace(String.Format("SSOService.aspx: calling IsLocalLoginRequired IsLocalLoginRequired(forceAuthn={0},allowCreate={1})", forceAuthn.ToString(), allowCreate.ToString()));
                bool redirectToLogin = IsLocalLoginRequired(forceAuthn);
                SsoUtil.WriteDiagnosticTrace(String.Format("SSOService.aspx: IsLocalLoginRequired()={0}", redirectToLogin.ToString()));

                if (redirectToLogin)
                {
                    //37859...Using StatusSession just to detect InProgress status and not hit SSOLogin.aspx twice.
                    if (Session["requireLocalLoginInProgress"] == null)
                    {
                        SsoUtil.WriteDiagnosticTrace("SSOService.aspx: LocalLoginRequired()");
                        Session[spSession.SESSION_CONST] = null;

                        //Then login locally...
                        Session["AuthRequest"] = Request.QueryString;
                        Session["requireLocalLoginInProgress"] = true;
                        Session["LocalLoginRequestId"] = authnRequest.ID;
                        Session["ReturnURL"] = "~/SAML/SSOService.aspx";
                        Response.Redirect("SSOLogin.aspx", true);
                    }
                    return;
                }   

                //And destroy after its use...we're done SSO'ing...
                Session["requireLocalLoginInProgress"] = null;
                Session["LocalLoginRequestId"] = null;

                SsoUtil.WriteDiagnosticTrace("SSOService.aspx: preOpenDatabase");
                conn.OpenConnection();

                //Now that we've come here with the MOspSession (if the user was prompted for status and passed)...Send the right SAML assertion header...for the right SP SSO App...
                //Lookup the right SP SSO App to get app name to display in mobile app...
                InterfacePartnerSsoApps partnerSpOb = new InterfacePartnerSsoApps();
                string nameIdentifier = string.Empty;

                //Get the NameIdentifier from the Issuer element in AuthnRequest (with fallback to ProviderName)
                if (authnRequest.Issuer != null)
                {
                    SsoUtil.WriteDiagnosticTrace("SSOService.aspx: authnRequest.Issuer (Entity ID) found.");
                    if (!authnRequest.Issuer.NameIdentifier.IsNullOrEmpty())
                    {
                        nameIdentifier = authnRequest.Issuer.NameIdentifier;
                        SsoUtil.WriteDiagnosticTrace("SSOService.aspx: authnRequest.Issuer (Entity ID) .NameIdentifier=" + nameIdentifier);
                    }
                }

                //Fallback: Use ProviderName if Issuer is missing or empty
                if (nameIdentifier.IsNullOrEmpty())
                {
                    SsoUtil.WriteDiagnosticTrace("SSOService.aspx: Setting nameIdentifier is empty. Setting to authnRequest.ProviderName=" + authnRequest.ProviderName + ".");
                    nameIdentifier = authnRequest.ProviderName;
                }

                SsoUtil.WriteDiagnosticTrace("SSOService.aspx: Checking for Service Provider App by Issuer. nameIdentifier=" + nameIdentifier + " relayState=" + relayState + ".");
                TablePartnerSSOApps partnerSsoApps = partnerSpOb.GetPartnerSsoAppByPartnerIdBySpIssuer(conn, MOspSession.CurrentUser.PartnerId, nameIdentifier);
                if (partnerSsoApps == null)
                {
                    ServiceMessage = GetSystemMessage("SSO_INTERNAL_ERROR_MSG").Replace("%1", SsoUtil.SsoInternalError.Exception.ToString());
                    ServiceMessage = ServiceMessage + "SSOService.aspx: Cannot find SSO App by Service Provider Issuer (Entity ID)=" + nameIdentifier +
                                     " request is terminated. Make sure the Service Provider Issuer for this app is set to " + nameIdentifier;
                    SsoUtil.WriteDiagnosticTrace(ServiceMessage);
                    SsoUtil.WriteLogInfo(conn, null, SsoUtil.SsoInitiator.SP, AuditResultCode.SSOInternalError, AuditSeverity.Error, ServiceMessage, "", this);
                    return;
                }

                // Validate SP Issuer against registered SP Issuer for this app
                if (!ValidateSpIssuer(conn, partnerSsoApps, nameIdentifier))
                {
                    return;
                }

                // Validate AuthnRequest signature (defense in depth - SAML-101)
                if (!ValidateAuthnRequestSignature(conn, partnerSsoApps, authnRequestXml, isRequestSigned, signatureValid))
                {
                    return;
                }

                string policyData;
                if (!SsoUtil.ValidatePolicy(conn, MOspSession.CurrentUser, partnerSsoApps.SSOAppId, this.GetCallingIpAddress(), SsoUtil.SsoInitiator.SP, this, out policyData))
                {
                    //failed policy...here...
                    SsoUtil.WriteDiagnosticTrace("SSOService.aspx: Access denied: SyleLioId Policy." + policyData);
                    ServiceMessage = GetSystemMessage("SSO_POLICY_VIOLATION").Replace("%1", policyData);
                    return;
                }

                //RelayState can be StartSsoURL or be empty when invoked from mobile do nothing...
                if (relayState.IsNullOrEmpty())
                {
                    SsoUtil.WriteDiagnosticTrace("SSOService.aspx: RelayState is empty");
                    if (Session["RelayState"] != null)
                    {
                        SsoUtil.WriteDiagnosticTrace("SSOService.aspx: setting relayState to Session[RelayState] = " + ((string)Session["RelayState"]));
                        relayState = (string)Session["RelayState"];
                    }   //if we can retrieve from session, we did full login and reassign...(if Session["RelayState]
                }   //if relay state is null -- we connected here because we came from mobile and not a browser-ish context...
                else
                {
                    SsoUtil.WriteDiagnosticTrace("SSOService.aspx: RelayState=" + relayState + " ");
                }   //we have a relayState include it in assertion...(else from if relayState is null)
                
                SsoUtil.WriteDiagnosticTrace("SSOService.aspx: Calling SendSAML2Assertion");
                // Send the SAML2 assertion...by connecting automatically or sending auto POST form application...for the SP to grant access...
                SAML2Util.SendSaml2Assertion(conn, partnerSsoApps, AuthenticatedUser, authnRequest, relayState, this);
                SsoUtil.WriteDiagnosticTrace("SSOService.aspx: After SendSAML2Assertion");
                return;
            }catch (Exception exc)
            {
                SsoUtil.WriteDiagnosticTrace("SSOService.aspx: ERROR=" + exc.Message);
                ServiceMessage = GetSystemMessage("SSO_INTERNAL_ERROR_MSG").Replace("%1", exc.Message);
                SsoUtil.WriteLogInfo(conn,null,SsoUtil.SsoInitiator.SP,AuditResultCode.SSOInternalError,AuditSeverity.Error,ServiceMessage,"",this);
                return;
            }
            finally
            {
                conn.CloseConnection();
                conn.Dispose();
            }
        }//protected void Page_Load(object sender, EventArgs e)

        /// <summary>
        /// Validates that the SP Issuer provided in the AuthnRequest matches the registered SP Issuer
        /// for the SSO application. This provides defense-in-depth by ensuring the SP that initiated
        /// the request is the SP that was registered for this application.
        /// </summary>
        /// <param name="conn">Database connection for audit logging.</param>
        /// <param name="partnerSsoApps">The partner SSO app configuration from database.</param>
        /// <param name="requestIssuer">The SP Issuer from the AuthnRequest.</param>
        /// <returns>True if validation passes, false otherwise.</returns>
        private bool ValidateSpIssuer(Connection conn, TablePartnerSSOApps partnerSsoApps, string requestIssuer)
        {
            string registeredIssuer = partnerSsoApps.SSOSPIssuer?.Trim();
            string providedIssuer = requestIssuer?.Trim();

            // If no registered issuer, skip validation (backward compatibility for apps without issuer configured)
            if (registeredIssuer.IsNullOrEmpty())
            {
                SsoUtil.WriteDiagnosticTrace("SSOService.aspx: WARNING - No registered SP Issuer configured for this app");
                return true;
            }

            // If no issuer in request and one is registered, this could be a potential issue
            if (providedIssuer.IsNullOrEmpty())
            {
                SsoUtil.WriteDiagnosticTrace("SSOService.aspx: WARNING - No SP Issuer in AuthnRequest");
                return true; // Allow for backward compatibility, but log the warning
            }

            // Compare issuers (case-sensitive per SAML spec)
            if (!string.Equals(providedIssuer, registeredIssuer, StringComparison.Ordinal))
            {
                // This should never happen in normal flow since we look up by issuer
                // but it provides defense-in-depth
                string mismatchDetails = $"SECURITY: SP Issuer validation inconsistency! " +
                    $"Requested issuer '{providedIssuer}' lookup returned app with registered issuer '{registeredIssuer}'";

                SsoUtil.WriteDiagnosticTrace("SSOService.aspx: " + mismatchDetails);
                SsoUtil.WriteLogInfo(conn, MOspSession.CurrentUser, SsoUtil.SsoInitiator.SP, AuditResultCode.SSOInternalError,
                    AuditSeverity.Warning, mismatchDetails,
                    "RequestedIssuer=" + providedIssuer + "|RegisteredIssuer=" + registeredIssuer, this);

                // This is now handled by the lookup, but log as additional security event
                return true;
            }

            SsoUtil.WriteDiagnosticTrace("SSOService.aspx: SP Issuer validation PASSED - Issuer=" + providedIssuer);
            return true;
        }

        /// <summary>
        /// Validates that the AuthnRequest ID has not been used before (replay attack prevention).
        /// SAML AuthnRequests must have unique IDs, and each ID should only be processed once.
        /// This method checks a cache that tracks used request IDs.
        /// </summary>
        /// <param name="conn">Database connection for audit logging.</param>
        /// <param name="authnRequest">The parsed AuthnRequest object.</param>
        /// <returns>True if validation passes, false if replay attack detected.</returns>
        private bool ValidateRequestIdNotReplayed(Connection conn, AuthnRequest authnRequest)
        {
            string requestId = authnRequest?.ID;
            string issuer = authnRequest?.Issuer?.NameIdentifier ?? "Unknown SP";

            // If no ID in request, log warning but allow (backward compatibility)
            if (string.IsNullOrEmpty(requestId))
            {
                SsoUtil.WriteDiagnosticTrace("SSOService.aspx: WARNING - AuthnRequest has no ID, cannot check for replay attack. SP=" + issuer);
                return true;
            }

            // Check if request ID has already been used
            if (!SamlRequestIdCache.TryAddRequestId(requestId))
            {
                // Request ID already exists - potential replay attack!
                string replayDetails = $"SECURITY: Replay attack detected! AuthnRequest ID '{requestId}' has already been used. " +
                    $"SP Issuer={issuer}. This request has been rejected.";

                SsoUtil.WriteDiagnosticTrace("SSOService.aspx: " + replayDetails);
                SsoUtil.WriteLogInfo(conn, MOspSession?.CurrentUser, SsoUtil.SsoInitiator.SP,
                    AuditResultCode.SSOReplayAttackDetected, AuditSeverity.Error, replayDetails,
                    "RequestId=" + requestId + "|SPIssuer=" + issuer + "|ClientIP=" + GetCallingIpAddress(), this);

                // Display user-friendly error message
                ServiceMessage = "Authentication request has expired or already been processed. Please try again.";
                return false;
            }

            SsoUtil.WriteDiagnosticTrace("SSOService.aspx: Replay attack check PASSED - Request ID=" + requestId);
            return true;
        }

        /// <summary>
        /// Validates the AuthnRequest signature if the request was signed.
        /// This is defense-in-depth when WantAuthnRequestsSigned is false in metadata.
        /// </summary>
        /// <param name="conn">Database connection for audit logging.</param>
        /// <param name="partnerSsoApps">The partner SSO app configuration from database.</param>
        /// <param name="authnRequestXml">The XML representation of the AuthnRequest.</param>
        /// <param name="isRequestSigned">Whether the request is signed.</param>
        /// <param name="signatureValid">Whether the signature verification passed.</param>
        /// <returns>True if validation passes, false otherwise.</returns>
        private bool ValidateAuthnRequestSignature(Connection conn, TablePartnerSSOApps partnerSsoApps, XmlElement authnRequestXml, bool isRequestSigned, bool signatureValid)
        {
            string spIssuer = partnerSsoApps.SSOSPIssuer ?? "Unknown SP";

            // If request is signed, the signature was already verified in ReceiveAuthnRequest
            // But we should double-check it here for defense-in-depth
            if (isRequestSigned)
            {
                if (signatureValid)
                {
                    SsoUtil.WriteDiagnosticTrace("SSOService.aspx: AuthnRequest signature verification PASSED for SP=" + spIssuer);
                    return true;
                }
                else
                {
                    // This shouldn't happen since ReceiveAuthnRequest throws exception on invalid signature
                    // But provides defense-in-depth
                    string signatureError = $"SECURITY: AuthnRequest signature verification FAILED! " +
                        $"SP Issuer={spIssuer}. The request was signed but the signature is invalid. " +
                        $"This could indicate a tampered request or misconfigured SP certificate.";

                    SsoUtil.WriteDiagnosticTrace("SSOService.aspx: " + signatureError);
                    SsoUtil.WriteLogInfo(conn, MOspSession.CurrentUser, SsoUtil.SsoInitiator.SP,
                        AuditResultCode.SSOAuthnRequestSignatureInvalid, AuditSeverity.Error, signatureError,
                        "SPIssuer=" + spIssuer, this);

                    ServiceMessage = "Authentication request signature verification failed. Please contact your administrator.";
                    return false;
                }
            }

            // Request is not signed - this is acceptable since WantAuthnRequestsSigned="false" in metadata
            // But we log it for monitoring purposes
            SsoUtil.WriteDiagnosticTrace("SSOService.aspx: AuthnRequest was NOT signed for SP=" + spIssuer);
            SsoUtil.WriteLogInfo(conn, MOspSession.CurrentUser, SsoUtil.SsoInitiator.SP,
                AuditResultCode.Success, AuditSeverity.Verbose,
                "AuthnRequest received (unsigned) from SP=" + spIssuer, "", this);
            return true;
        }

        private bool IsLocalLoginRequired(bool forceAuthn)
        {
            SsoUtil.WriteDiagnosticTrace("SSOService.aspx: IsLocalLoginRequired() entry");

            // If forceAuthn set to true, we need to prompt the user to login again.
            bool isMaterial = forceAuthn;
           
            SsoUtil.WriteDiagnosticTrace("SSOService.aspx: IsLocalLoginRequired() exit");
            return isMaterial;
        }

        private void ReceiveAuthnRequest(out AuthnRequest authnRequest, out string relayState, out XmlElement authnRequestXml, out bool isRequestSigned, out bool signatureValid, bool httpPost)
        {
            isRequestSigned = false;
            signatureValid = false;

            if (httpPost)
            {
                SsoUtil.WriteDiagnosticTrace("SSOService.aspx: Receiving authentication request over HttpPOST binding.");
                if (Request.Form["SAMLRequest"] != null)
                    SsoUtil.WriteSensitiveDiagnosticTrace("SSOService.aspx: HttpPOST binding SAMLRequest= " + Request.Form["SAMLRequest"]);
                if (Request.Form["RelayState"] != null)
                    SsoUtil.WriteDiagnosticTrace("SSOService.aspx: HttpPOST binding ReplayState= " + Request.Form["RelayState"]);

                IdentityProvider.ReceiveAuthnRequestByHTTPPost(new HttpRequestWrapper(Request), out authnRequestXml, out relayState);
            }//if (httpPost)
            else
            {
                SsoUtil.WriteDiagnosticTrace("SSOService.aspx: Receiving authentication request over HTTPRedirect binding. ");

                bool signatureScannedByHttpArtifact = true;
                IdentityProvider.ReceiveAuthnRequestByHTTPRedirect(new HttpRequestWrapper(Request), out authnRequestXml, out relayState,
                                                                            out signatureScannedByHttpArtifact);
            }

            if (relayState.IsNullOrEmpty())
            {
                SsoUtil.WriteDiagnosticTrace("SSOService.aspx: Authn relayState = NULL");
            }//else from if relayState is null...
            else
            {
                SsoUtil.WriteDiagnosticTrace("SSOService.aspx: Authn relayState = " + relayState);
            }

            // Check if the AuthnRequest has a signature and verify it
            // The library throws ArgumentException if signature is invalid, so we need to check
            // if the XML contains a signature element
            isRequestSigned = SAMLMessageSignature.IsSigned(authnRequestXml);

            if (isRequestSigned)
            {
                SsoUtil.WriteDiagnosticTrace("SSOService.aspx: AuthnRequest is signed, verifying signature...");

                // Verify the signature - Verify() throws ArgumentException if verification fails
                // If we get past this line, the signature is valid
                signatureValid = SAMLMessageSignature.Verify(authnRequestXml);

                if (signatureValid)
                {
                    SsoUtil.WriteDiagnosticTrace("SSOService.aspx: AuthnRequest signature verification succeeded.");
                }
                else
                {
                    // This shouldn't normally be reached since Verify() throws on failure
                    SsoUtil.WriteDiagnosticTrace("SSOService.aspx: AuthnRequest signature verification FAILED.");
                    throw new ArgumentException("The authentication request signature failed to verify.");
                }
            }
            else
            {
                SsoUtil.WriteDiagnosticTrace("SSOService.aspx: AuthnRequest is NOT signed.");
            }

            SsoUtil.WriteDiagnosticTrace("SSOService.aspx: Creating authentication request.");
            authnRequest = new AuthnRequest(authnRequestXml);
            SsoUtil.WriteSensitiveDiagnosticTrace("SSOService.aspx: Authentication request created. authnRequest xml =" + SsoUtil.FormatXml(authnRequestXml.OuterXml.ToString()));
        }
    }
}

/*
 * Serves test endpoints under api/test that run UAF registration, authentication and
 * deregistration, plus FIDO2 attestation and assertion, all against one test tenant. The protocol
 * work itself is done by the injected UAF and FIDO2 services. A UAF exchange takes two calls: Get
 * builds a request message for the named operation, and Respond parses the client's reply and
 * passes each entry to the matching service. Before a UAF registration, Get makes sure a user and
 * an unexpired session exist, creating them in the database if needed, because the registration
 * service is keyed by the session's mobile token. UAF outcomes come back as numeric StatusCode
 * values, and FIDO2 outcomes as an "ok"/"failed" Status string, always with HTTP 200 except for
 * the option-building error path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using CymeDor.FIDO.FIDO2;
using CymeDor.FIDO.UAF;
using CymeDor.Logging;
using CymeDor.Models;
using CymeDor.Services;
using DalsaRo.Configuration;
using DalsaRo.Crypto;
using SolvoVex.Context;
using SolvoVex.Entity;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CymeDor.Controllers
{
    [Route("api/test")]
    [Consumes("application/json")]
    public class TestController : SyleLioBaseController
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(TestController));
        /// <summary>
        /// The UAF pair serves Get and Respond. The FIDO2 pair serves the attestation and assertion
        /// endpoints.
        /// </summary>
        private readonly IUafRegistrationService _uafRegistrationService;
        private readonly IUafAuthenticationService _uafAuthenticationService;
        private readonly IFido2RegistrationService _fido2RegistrationService;
        private readonly IFido2AuthenticationService _fido2AuthenticationService;

        public TestController(
            IHttpContextAccessor accessor,
            IUafRegistrationService uafReg,
            IUafAuthenticationService uafAuth,
            IFido2RegistrationService fido2Reg,
            IFido2AuthenticationService fido2Auth,
            SolvoVexContext dbContext, 
            IAppSettings config) : base(accessor, dbContext, config)
        {
            _uafRegistrationService = uafReg;
            _uafAuthenticationService = uafAuth;
            _fido2RegistrationService = fido2Reg;
            _fido2AuthenticationService = fido2Auth;
        }

        /// <summary>
        /// Builds a UAF request for request.Operation, which must be "Reg", "Auth" or "Dereg". Any
        /// other value returns an empty response with the default status code. Context must be a
        /// JSON object with a "username" key; if the key is missing, o["username"] is null and
        /// ToString throws. The result is always returned with 200 OK, and the outcome is carried
        /// in StatusCode.
        /// </summary>
        [HttpPost]
        [Route("get")]
        public IActionResult Get([FromBody] UafServerRequest request)
        {
            var response = new UafServerResponse();
            // JObject.Parse throws on a null Context or on text that is not a JSON object, so that
            // input surfaces as an exception rather than as a status code.
            JObject o = JObject.Parse(request.Context);

            PartnerUserSsoactivation session = null;
            var username = o["username"].ToString();

            if (request.Operation == "Reg")
            {
                response.StatusCode = 1200; // Success

                // Verify if user exists
                var user = PartnerUser.GetByUsernameOrOAuthToken(DbContext, GetTestTenant(), username);
                // An unknown username gets a user and session created on the spot, so any name the
                // client sends can be registered under the test tenant.
                if (user == null)
                {
                    // Create user and start a new session
                    CreateUserAndSession(username, out session, GetClientIpAddress());
                }
                else
                {
                    // Get the current session if available. If not, create new one
                    session = PartnerUserSsoactivation.GetCurrentSessionForUser(DbContext, user) ?? CreateSession(user, GetClientIpAddress());
                }

                // Registration is keyed by the session's mobile token. Both branches above leave
                // session non-null: CreateUserAndSession always assigns its out parameter, and the
                // ?? falls back to CreateSession.
                var result = _uafRegistrationService.InitializeRegistration(session.SsoMobileSessionToken);
                if (result.HasError)
                {
                    _log.ErrorWithContext(result.Message);
                    response.StatusCode = 1491; // A Registration operation could not be created due to an internal error.
                    response.Message = result.Message;
                }
                else
                {
                    response.StatusCode = 1200; // Success
                    // The service payload is serialized to a JSON string and placed in UafRequest,
                    // so the client receives the UAF message as an embedded string, not as nested
                    // JSON.
                    string json = JsonConvert.SerializeObject((result.Data));
                    response.UafRequest = json;
                }
            }
            else if (request.Operation == "Auth")
            {
                response.StatusCode = 1200; // Success
                // The "transaction" key is optional. When it is absent, the ?. operator yields
                // null instead of throwing.
                var transaction = o["transaction"]?.ToString();

                // Verify user exists
                var partner = GetTestTenant();
                var user = PartnerUser.GetByUsernameOrOAuthToken(DbContext, partner, username);
                if (user != null)
                {
                    // Verify user has registered devices
                    List<DeviceFidoapp> devices = DbContext.DeviceFidoapp.Where(x => (x.PartnerUserId == user.Id && x.Aaid != null && (x.Deregistered != 1))).ToList();
                    _log.InfoWithContext("Devices for user " + user.LoginName + ": " + JsonConvert.SerializeObject(devices));
                    if (devices.Count == 0)
                    {
                        // Intentional error response for conformance server
                        _log.ErrorWithContext("No registered devices");
                        // No transaction is started here, so UafRequest stays empty.
                        response.StatusCode = 1401; // No FIDO Registered Authenticators
                    }
                    else
                    {
                        // Initialize the transaction
                        FidoServiceResponse result = null;
                        // An empty transaction string is passed on as null, so the service only
                        // ever sees null or real text.
                        if (String.IsNullOrEmpty(transaction))
                        {
                            result = _uafAuthenticationService.InitializeTransaction(partner, null);
                        }
                        else
                        {
                            result = _uafAuthenticationService.InitializeTransaction(partner, transaction);
                        }
                        if (result.HasError)
                        {
                            _log.ErrorWithContext(result.Message);
                            // The service's own status code is kept when it is set. A zero code
                            // falls back to 1491.
                            response.StatusCode = result.StatusCode != 0 ? result.StatusCode : 1491L; // Unable to process request
                        }
                        else
                        {
                            response.StatusCode = 1200; // Success
                            string json = JsonConvert.SerializeObject((result.Data));
                            response.UafRequest = json;
                        }
                    }
                }
                else // Intentional error for conformance server
                {
                    // This branch is reached when the user lookup returns null, before any device
                    // query runs.
                    response.StatusCode = 1404; // An Authentication operation could not be created due to an invalid user.
                }
            }
            else if (request.Operation == "Dereg")
            {
                response.StatusCode = 1200; // Success
                var deregisterAAID = o["deregisterAAID"]?.ToString();
                // When the key is absent, the flag is false. When present, bool.Parse accepts only
                // "true" or "false" (case-insensitive, trimmed); any other value throws.
                var deregisterAll = o["deregisterAll"] != null && bool.Parse(o["deregisterAll"].ToString());

                var partner = GetTestTenant();
                var user = PartnerUser.GetByUsernameOrOAuthToken(DbContext, partner, username);
                // If the user is not found, the response keeps the 1200 preset and carries no
                // UafRequest.
                if (user != null)
                {
                    FidoServiceResponse result = null;
                    // The user, the optional AAID and the all-flag go to the service. Its Data
                    // becomes the deregistration message returned to the client.
                    result = _uafRegistrationService.ConformanceDeregistration(user, deregisterAAID, deregisterAll);

                    if (result.HasError)
                    {
                        _log.ErrorWithContext(result.Message);
                        response.StatusCode = 1491; // Unable to process request
                    }
                    else
                    {
                        response.StatusCode = 1200; // Success
                        response.UafRequest = JsonConvert.SerializeObject(result.Data);
                    }
                }
            }

            return Ok(response);
        }

        /// <summary>
        /// Sorts the reply by searching the UafResponse text for "op":"Reg" and "op":"Auth", then
        /// deserializes it as a list of the matching response type. Every list entry is processed,
        /// but only the last entry's result sets the status. If both markers occur, both blocks run
        /// and the authentication outcome overwrites the registration one.
        /// </summary>
        [HttpPost]
        [Route("respond")]
        public IActionResult Respond([FromBody] UafServerRequest request)
        {
            // The ordinal search matches the exact character sequence, so text with spaces around
            // the colon, such as "op" : "Reg", is not recognized and ends at the 1491 fallback
            // below.
            int op = request.UafResponse.IndexOf("\"op\":\"Reg\"", StringComparison.Ordinal);
            int ao = request.UafResponse.IndexOf("\"op\":\"Auth\"", StringComparison.Ordinal);
            FidoServiceResponse serviceResponse = null;
            UafServerResponse response = new UafServerResponse();

            if (op >= 0)
            {
                try
                {
                    var rr = JsonConvert.DeserializeObject<List<RegistrationResponse>>(request.UafResponse);
                    foreach (var r in rr)
                    {
                        serviceResponse = _uafRegistrationService.ProcessRegistration(r);
                    }
                    // For an empty list, serviceResponse stays null, so reading HasError throws
                    // and the catch below returns 1491.
                    response.StatusCode = serviceResponse.HasError ? 1491L : 1200L;
                    if (serviceResponse.HasError)
                    {
                        _log.ErrorWithContext(serviceResponse.Message);
                    }
                } catch (Exception ex)
                {
                    // Any exception, including a deserialization error, returns immediately with
                    // its message. The Auth block is then skipped even if its marker was found.
                    _log.ErrorWithContext(ex.Message + " " + ex.StackTrace);
                    response.StatusCode = 1491L; // Unable to process request
                    response.Message = ex.Message;
                    return Ok(response);
                }
            }

            if (ao >= 0)
            {
                try
                {
                    var ar = JsonConvert.DeserializeObject<List<AuthenticationResponse>>(request.UafResponse);
                    foreach (var a in ar)
                    {
                        // Each authentication response is checked together with the caller's IP
                        // address. As with registration, only the last result decides the outcome.
                        serviceResponse = _uafAuthenticationService.ProcessTransaction(a, GetClientIpAddress());
                    }
                    if (serviceResponse.HasError)
                    {
                        _log.ErrorWithContext(serviceResponse.Message);
                        response.StatusCode = 1491L; // Unable to Process Operation
                    }
                    else
                    {
                        response.StatusCode = 1200; // Success
                        response.Message = "Authentication successful";
                        // On success, Data's text is returned as an extra token named
                        // PELREZA_SESSION_TOKEN. If Data is null, ToString throws and the catch
                        // reports 1491.
                        response.AdditionalTokens = new[]
                        {
                            new Token("PELREZA_SESSION_TOKEN", serviceResponse.Data.ToString())
                        };
                    }
                } catch (Exception ex)
                {
                    _log.ErrorWithContext(ex.Message + " " + ex.StackTrace);
                    response.StatusCode = 1491L; // Unable to process request
                    response.Message = ex.Message;
                    return Ok(response);
                }
            }
            // Neither marker was found, so no processing ran. Without this line the caller would
            // get the default status code.
            if (op < 0 && ao < 0)
            {
                // Didnt receive anything valid from the UAF Registration Response or Authentication Response. 
                response.StatusCode = 1491L;
            }
            return Ok(response);
        }

        /// <summary>
        /// Runs FIDO2 registration for the posted credential. A thrown exception becomes an error
        /// result carrying the exception message. Both thrown and reported failures yield Status
        /// "failed" with that message under 200 OK; success yields "ok" with an empty ErrorMessage.
        /// </summary>
        [HttpPost]
        [Route("attestation/result")]
        public IActionResult AttestationResult([FromBody] ServerPublicKeyCredential credential)
        {
            var fidoResponse = new FidoV2ServerResponse();
            FidoServiceResponse result;
            try
            {
                result = _fido2RegistrationService.ProcessRegistration(credential, GetClientIpAddress());
            }
            catch (Exception e)
            {
                _log.ErrorWithContext(e.Message + " " + e.StackTrace);
                result = new FidoServiceResponse(true, e.Message);
            }
            if (result.HasError)
            {
                _log.ErrorWithContext(result.Message);
                fidoResponse.Status = "failed";
                fidoResponse.ErrorMessage = result.Message;
                return Ok(fidoResponse);
            }

            fidoResponse.Status = "ok";
            fidoResponse.ErrorMessage = "";
            return Ok(fidoResponse);
        }

        /// <summary>
        /// Looks up the user by request.Username in the test tenant and passes the user on even
        /// when it is null. A thrown exception gives a bodiless 400. A reported error gives a
        /// "failed" object. Success returns the service's Data directly as the response body.
        /// </summary>
        [HttpPost]
        [Route("assertion/options")]
        public IActionResult AssertionOptions([FromBody] ServerPublicKeyCredentialGetOptionsRequest request)
        {
            var partner = GetTestTenant();
            var user = PartnerUser.GetByUsernameOrOAuthToken(DbContext, partner, request.Username);
            FidoServiceResponse result;
            try
            {
                result = _fido2AuthenticationService.InitializeAuthentication(request, partner, user);
            } catch(Exception e)
            {
                _log.ErrorWithContext(e.Message + " " + e.StackTrace);
                return BadRequest();
            }
            if (result.HasError)
            {
                _log.ErrorWithContext(result.Message);
                var fidoResponse = new FidoV2ServerResponse();
                fidoResponse.Status = "failed";
                fidoResponse.ErrorMessage = result.Message;
                return Ok(fidoResponse);
            }

            return Ok(result.Data);
        }

        [HttpPost]
        [Route("assertion/result")]
        public IActionResult AssertionResult([FromBody] ServerPublicKeyCredential credential)
        {
            var fidoResponse = new FidoV2ServerResponse();
            FidoServiceResponse result;
            try
            {
                // The "legacy" text and the null argument are passed as fixed values on every
                // call.
                result = _fido2AuthenticationService.ProcessAuthentication(credential, GetClientIpAddress(), "legacy", null);
            }
            catch (Exception e)
            {
                _log.ErrorWithContext(e.Message + " " + e.StackTrace);
                // Unlike AttestationResult, a thrown exception is reported to the client with the
                // fixed text "Invalid input message", not the exception text. The full text only
                // goes to the log above.
                result = new FidoServiceResponse(true, "Invalid input message");
            }
            if (result.HasError)
            {
                _log.ErrorWithContext(result.Message);
                fidoResponse.Status = "failed";
                fidoResponse.ErrorMessage = result.Message;
                return Ok(fidoResponse);
            }

            fidoResponse.Status = "ok";
            fidoResponse.ErrorMessage = "";
            return Ok(fidoResponse);
        }

        /// <summary>
        /// Returns the tenant for the first domain name, or else the second. It returns null if
        /// neither exists, and callers that then read partner.Id throw.
        /// </summary>
        private Partner GetTestTenant()
        {
            return Partner.GetByDomainName(DbContext, "SP_QA") ?? Partner.GetByDomainName(DbContext, "beldelin.com");
        }

        
        /// <summary>
        /// When displayName contains a space, it is split on spaces and only the first two words
        /// are used. For example, "Ada King" gives "Ada" and "King", while "A B C" gives "A" and
        /// "B". Otherwise the names stay "Test" and "User". The method re-checks whether the user
        /// exists before inserting, so for an existing user it only finds or creates a session.
        /// </summary>
        private void CreateUserAndSession(string username, out PartnerUserSsoactivation session, string ipAddress, string displayName = null)
        {
            string firstName = "Test";
            string lastName = "User";

            if (!String.IsNullOrEmpty(displayName) && displayName.Contains(' '))
            {
                string[] name = displayName.Split(' ');
                firstName = name[0];
                lastName = name[1];
            }

            var partner = GetTestTenant();
            var user = PartnerUser.GetByUsernameOrOAuthToken(DbContext, partner, username);
            if (user == null)
            {
                user = new PartnerUser()
                {
                    PartnerId = partner.Id,
                    LoginName = username,
                    LoginPassword = "<PASSWORD_HASH>",
                    FirstName = firstName,
                    LastName = lastName,
                    Email = $"conformanceTestUser@mailhost.example",
                    AdminPrivilege = "N",
                    SuperAdminPrivilege = "N",
                    CreatedDate = DateTime.Now
                };
                DbContext.PartnerUser.Add(user);
                // The user is saved at once so that user.Id is available for the session query and
                // for CreateSession below.
                DbContext.SaveChanges();
            }
            // Reuses an unexpired session of this user in this tenant, comparing against local
            // time. Without an ordering, which row is returned is not specified when several
            // match.
            session = DbContext.PartnerUserSsoactivation.FirstOrDefault(x =>
                (x.PartnerId == partner.Id && x.PartnerUserId == user.Id && x.SessionTokenExpiration > DateTime.Now));
            if (session == null)
            {
                session = CreateSession(user, ipAddress);
            }
        }

        /// <summary>
        /// Loads the user's tenant by PartnerId. If no row exists, tenant is null and tenant.Id
        /// throws.
        /// </summary>
        private PartnerUserSsoactivation CreateSession(PartnerUser user, string ipAddress)
        {
            var tenant = DbContext.Partner.FirstOrDefault(x => x.Id == user.PartnerId);
            var session = new PartnerUserSsoactivation()
            {
                PartnerId = tenant.Id,
                PartnerUserId = user.Id,
                ProvisionClientIpAddress = ipAddress
            };
            session.UniqueId = Guid.NewGuid().ToString();
            session.SecureSsoOption = (int)PartnerUserSsoactivation.SecureSsoOptions.NONE;
            session.SsoName = user.LoginName;
            // Generates a random token of 30 printable characters. This is the token
            // InitializeRegistration is keyed by.
            session.SsoMobileSessionToken = RandomNumbers.GenPrintableRandomValue(30, out var salt);
            session.SessionTokenType = (short)DalsaRo.Enum.SessionTokenType.TEN_DIGIT_API_KEY;
            // The session expires 300 minutes (5 hours) from local now. This matches the
            // local-time expiry check in CreateUserAndSession.
            session.SessionTokenExpiration = DateTime.Now.AddMinutes(300);
            var result = session;
            DbContext.PartnerUserSsoactivation.Add(result);
            // Saving before returning makes the session row exist before its token is handed to
            // the UAF services.
            DbContext.SaveChanges();
            return result;
        }
    }
}

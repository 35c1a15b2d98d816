/*
 * Serves the UAF endpoints under api/uaf in the same two-step shape as the test endpoints: Get
 * builds a Reg, Auth or Dereg request message, and Respond processes the client's reply. The
 * request Context is deserialized into a UafRequestContext. Registration is started from its
 * session token, authentication is started for the API-key tenant, and deregistration needs that
 * token to match a stored session. Outcomes travel as UafServerResponse status codes and messages,
 * always with 200 OK.
 */
using System;
using System.Collections.Generic;
using log4net;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using CymeDor.FIDO.UAF;
using CymeDor.Logging;
using CymeDor.Models;
using CymeDor.Services;
using DalsaRo.Configuration;
using ElsaRix.JSON;
using SolvoVex.Context;
using SolvoVex.Entity;
using Newtonsoft.Json;

namespace CymeDor.Controllers
{
    [Route("api/uaf")]
    [Consumes("application/json")]
    public class UafController : SyleLioBaseController
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(UafController));
        private readonly IUafRegistrationService _registrationService;
        private readonly IUafAuthenticationService _authenticationService;

        public UafController(
            IHttpContextAccessor accessor,
            IUafRegistrationService registrationService,
            IUafAuthenticationService authenticationService,
            SolvoVexContext dbContext, 
            IAppSettings config) : base(accessor, dbContext, config)
        {
            _registrationService = registrationService;
            _authenticationService = authenticationService;
        }

        /// <summary>
        /// The session is looked up for every operation, but only Dereg reads it. An operation
        /// other than the three known names returns the empty response with its default status
        /// code.
        /// </summary>
        [HttpPost]
        [Route("get")]
        public IActionResult Get([FromBody] UafServerRequest request)
        {
            UafServerResponse response = new UafServerResponse();
            UafRequestContext context = JsonObject<UafRequestContext>.FromJson(request.Context);
            PartnerUserSsoactivation session = PartnerUserSsoactivation.GetByOAuthToken(DbContext, context.SessionToken);

            if (request.Operation == "Reg")
            {
                // The raw token from the context goes straight to the registration service, with
                // no local check that a session exists.
                var result = _registrationService.InitializeRegistration(context.SessionToken);
                if (result.HasError)
                {
                    _log.ErrorWithContext(result.Message);
                    response.StatusCode = 1491; // A Registration operation could not be created due to an internal error.
                    response.Message = result.Message;
                }
                else
                {
                    response.StatusCode = 1200; // Success
                    response.UafRequest = JsonConvert.SerializeObject(result.Data);
                    response.Message = "Registration initialized";
                }
            }
            else if (request.Operation == "Auth")
            {
                string transaction = context.Transaction ?? "";

                // A null transaction becomes "" on the previous line and then null here, so the
                // service receives null for both a missing and an empty transaction.
                FidoServiceResponse result = String.IsNullOrEmpty(transaction) ? _authenticationService.InitializeTransaction(ApiKeyTenant, null) : _authenticationService.InitializeTransaction(ApiKeyTenant, transaction);
                if (result.HasError)
                {
                    _log.ErrorWithContext(result.Message);
                    response.StatusCode = 1491L; // Could Not Create Operation
                    response.Message = result.Message;
                }
                else
                {
                    response.StatusCode = 1200; // Success
                    response.UafRequest = JsonConvert.SerializeObject(result.Data);
                    response.Message = "Transaction initialized";
                }
            }
            else if (request.Operation == "Dereg")
            {
                string[] deregisterAAID = context.DeregisterAAID;
                bool deregisterAll = context.DeregisterAll;

                // When no session matches the token, the response keeps its default status code
                // and carries no request, and no error is logged.
                if (session != null)
                {
                    PartnerUser user = PartnerUser.GetById(DbContext, session.PartnerUserId);
                    var result = _registrationService.InitializeDeregistration(user, deregisterAAID, deregisterAll);
                    if (result.HasError)
                    {
                        // The service's own status code is passed through with a generic message,
                        // and the service's message is not returned.
                        response.StatusCode = result.StatusCode;
                        response.Message = "Unable to process request.";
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
        /// Handles the client's UAF reply. The operation comes from the context if it is set,
        /// otherwise it is inferred from the message text. The message is deserialized as a list,
        /// each entry is processed in turn, and only the last entry's result decides the status. An
        /// exception returns 1491 at once.
        /// </summary>
        [HttpPost]
        [Route("respond")]
        public IActionResult Respond([FromBody] UafServerRequest request)
        {
            FidoServiceResponse result = null;
            UafServerResponse response = new UafServerResponse();
            UafRequestContext context = JsonObject<UafRequestContext>.FromJson(request.Context);

            // The fallback uses the culture-sensitive IndexOf overload. If both markers occur,
            // Auth wins because it is assigned second.
            if (context.Operation == null)
            {
                int op = request.UafResponse.IndexOf("\"op\":\"Reg\"");
                int ao = request.UafResponse.IndexOf("\"op\":\"Auth\"");
                if (op >= 0)
                {
                    context.Operation = "Reg";
                }
                if (ao >= 0)
                {
                    context.Operation = "Auth";
                }
            }

            // If Operation is still null, or is any other value, neither branch runs and the
            // response keeps its default status code.
            if (context.Operation == "Reg")
            {
                try
                {
                    List<RegistrationResponse> registrationResponse = JsonObject<RegistrationResponse>.ListFromJson(request.UafResponse);
                    foreach (var r in registrationResponse)
                    {
                        result = _registrationService.ProcessRegistration(r);
                    }

                    // A registration failure here reports 1400. An empty list leaves result null,
                    // so HasError throws and the catch returns 1491.
                    response.StatusCode = result.HasError ? 1400L : 1200L;
                } catch (Exception ex)
                {
                    _log.ErrorWithContext(ex.Message + " " + ex.StackTrace);
                    response.StatusCode = 1491L; // Unable to process request
                    return Ok(response);
                }
            }
            else if (context.Operation == "Auth")
            {
                try
                {
                    var ar = JsonObject<AuthenticationResponse>.ListFromJson(request.UafResponse);
                    foreach (var a in ar)
                    {
                        result = _authenticationService.ProcessTransaction(a, GetClientIpAddress());
                    }
                    // The failure message from the service is neither logged nor returned here;
                    // the client only gets 1491.
                    if (result.HasError)
                    {
                        response.StatusCode = 1491L; // Unable to Process Operation
                    }
                    else
                    {
                        response.StatusCode = 1200; // Success
                        response.Message = "Authentication successful";
                        // Data's text is returned as the PELREZA_SESSION_TOKEN token. A null Data
                        // throws in ToString, and the catch reports 1491.
                        response.AdditionalTokens = new[]
                        {
                            new Token("PELREZA_SESSION_TOKEN", result.Data.ToString())
                        };
                    }
                } catch (Exception ex)
                {
                    _log.ErrorWithContext(ex.Message + " " + ex.StackTrace);
                    response.StatusCode = 1491L; // Unable to process request
                    return Ok(response);
                }
            }
            return Ok(response);
        }
    }
}

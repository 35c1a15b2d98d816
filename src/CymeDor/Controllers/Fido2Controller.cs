namespace CymeDor.Controllers;

using System;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using CymeDor.Attributes;
using CymeDor.FIDO.FIDO2;
using CymeDor.Models;
using CymeDor.Services;
using SolvoVex.Context;
using DalsaRo.Configuration;
using SolvoVex.Entity;

/// <summary>FIDO 2.0 Web Services controller.</summary>
/// <seealso cref="SyleLioBaseController"/>
[Route("api/fido/v2")]
[MfaServerApiKey(Required = false)]
[Consumes("application/json")]
public class Fido2Controller : SyleLioBaseController
{
    /// <summary>
    /// The FIDO2 registration service.
    /// </summary>
    private readonly IFido2RegistrationService _registrationService;

    /// <summary>
    /// The FIDO2 authentication service.
    /// </summary>
    private readonly IFido2AuthenticationService _authenticationService;

    /// <summary>
    /// The HTTP request client IP address.
    /// </summary>
    private readonly string _ipAddress;

    /// <summary>
    /// Initializes a new instance of the <see cref="Fido2Controller"/> class.
    /// </summary>
    /// <param name="accessor">HTTP context accessor.</param>
    /// <param name="registrationService">Injected FIDO2 registration service.</param>
    /// <param name="authenticationService">Injected FIDO2 authentication service.</param>
    /// <param name="dbContext">MFA Server database context.</param>
    /// <param name="config">Represent readonly static properties that hold values of the appsettings.Production.api.json.</param>
    public Fido2Controller(IHttpContextAccessor accessor, IFido2RegistrationService registrationService, IFido2AuthenticationService authenticationService, SolvoVexContext dbContext, IAppSettings config) : base(accessor, dbContext, config)
    {
        _registrationService = registrationService;
        _authenticationService = authenticationService;
        // The client IP is captured once, when the controller is constructed per request, and is
        // reused by AttestationResult.
        _ipAddress = GetClientIpAddress();
    }

    /// <summary>FIDO 2.0 attestation options (step 1 of FIDO 2.0 registration).</summary>
    /// <param name="request">Encapsulates a request for FIDO 2.0 attestation options.</param>
    /// <returns>HTTP result.</returns>
    /// <response code="200">Success.</response>
    /// <response code="400">BadRequest: Bad request; could be an invalid or expired token, an invalid resident key.</response>
    [HttpPost]
    [MfaServerAuthorize]
    [Route("attestation/options")]
    public IActionResult AttestationOptions([FromBody] ServerPublicKeyCredentialCreationOptionsRequest request)
    {
        // A service error is turned into a bare 400 with no body, so the service's message does
        // not reach the client.
        var resp = _registrationService.InitializeRegistration(request, this.AuthenticatedUser);

        if (resp.HasError) {
            return this.BadRequest();
        }
        return this.Ok(resp.Data);
    }

    /// <summary>
    /// Receive the response of the client about his created credential. and handle the entire registration.
    /// </summary>
    /// <param name="credential">Object returned as result of calling create() javascript Api.</param>
    /// <returns>HTTP result.</returns>
    [HttpPost]
    [MfaServerAuthorize]
    [Route("attestation/result")]
    public IActionResult AttestationResult([FromBody] ServerPublicKeyCredential credential)
    {
        FidoServiceResponse resp;
        // Exceptions thrown by the service are folded into an error response, so every failure
        // comes back as a 400 with a failure body instead of a 500.
        try {
            resp =_registrationService.ProcessRegistration(credential, this._ipAddress);
        }
        catch (Exception ex)
        {
            resp = new FidoServiceResponse(true, ex.Message);
        }

        if (resp.HasError) {
            var errorResponse = new FidoV2ServerResponse()
            {
                Status = "failed",
                ErrorMessage = resp.Message,
            };
            return this.BadRequest(errorResponse);
        }
        return this.Ok(resp.Data);
    }

    /// <summary>
    /// Get the assertion options from the server and send it to the client. and start the authentication process.
    /// </summary>
    /// <param name="request">The request for the assertion options.</param>
    /// <returns>HTTP result.</returns>
    [HttpPost]
    [Route("assertion/options")]
    public IActionResult AssertionOptions([FromBody] ServerPublicKeyCredentialGetOptionsRequest request)
    {
        // This action has no authorize attribute and the API key is optional, so the user may be
        // null here. The service receives it as it is.
        var user = this.AuthenticatedUser;
        try {
            // Assertion failures are returned as 200 with Status "failed", not as HTTP errors.
            // Clients must inspect Status.
            var resp = _authenticationService.InitializeAuthentication(request, this.ApiKeyTenant, user);
            if (resp.HasError)
            {
                return this.Ok(new FidoV2ServerResponse()
                {
                    Status = "failed",
                    ErrorMessage = resp.Message,
                });
            }
            return this.Ok(resp.Data);
        }
        catch (Exception ex)
        {
            return this.Ok(new FidoV2ServerResponse()
            {
                Status = "failed",
                ErrorMessage = ex.Message,
            });
        }
    }

    /// <summary>
    /// Receive the response of the client about his credentials. and handle the entire authentication.
    /// </summary>
    /// <param name="credential">Object returned as result of calling get() javascript Api.</param>
    /// <param name="sessionType">The session type.</param>
    /// <returns>HTTP result.</returns>
    [HttpPost]
    [Route("assertion/result/{sessionType?}")]
    public IActionResult AssertionResult([FromBody] ServerPublicKeyCredential credential, [FromRoute] string sessionType = "legacy")
    {
        try {
            // The session type defaults to "legacy" when the optional route segment is omitted.
            var resp = _authenticationService.ProcessAuthentication(credential, this.GetClientIpAddress(), sessionType, this.ApiKeyTenant);
            if (resp.HasError)
            {
                return this.Ok(new AuthenticationServerResponse()
                {
                    Status = "failed",
                    ErrorMessage = resp.Message,
                });
            }

            var response = new AuthenticationServerResponse()
            {
                Status = "ok",
                ErrorMessage = string.Empty,
                ResponseData = resp.Data,
            };
            // The offline credential is copied only when the service produced one, so otherwise
            // the field keeps its default.
            if (resp.OfflineCredential != null) {
                response.OfflineCredential = resp.OfflineCredential;
            }

            return this.Ok(response);
        }
        catch(Exception ex)
        {
            // Exceptions also return 200 with Status "failed", so the HTTP status alone never
            // signals an authentication failure.
            return this.Ok(new AuthenticationServerResponse()
            {
                Status = "failed",
                ErrorMessage = ex.Message,
            });
        }
    }
}

/*
 * Exposes the mobile app's token endpoints (pre-provision, cancel, provision, update and remove)
 * under both api/mobile and a versioned route. Each action hands its request body and the caller's
 * IP address to IMobileAppService. It returns the resulting ApiResponse as the body, with that
 * response's HttpStatusCode as the HTTP status.
 */
using Asp.Versioning;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using CymeDor.Attributes;
using CymeDor.Models;
using CymeDor.Models.MobileApp;
using CymeDor.Services;
using DalsaRo.Configuration;
using SolvoVex.Context;

namespace CymeDor.Controllers;

[ApiController, ApiVersion(24.01)]
[Route("api/mobile")]
[Route("api/v{version:apiVersion}/mobile")]
[MfaServerApiKey(Required = false)]
[Consumes("application/json")]
public class MobileAppController_24_010 : SyleLioBaseController
{
    readonly IMobileAppService _mobileAppService;
    readonly string? _ipAddress;

    public MobileAppController_24_010(IHttpContextAccessor accessor, SolvoVexContext dbContext, IAppSettings config, IMobileAppService mobileAppService)
        : base(accessor, dbContext, config)
    {
        _mobileAppService = mobileAppService;

        // This is read once in the constructor. ASP.NET Core creates a controller per request, so
        // it holds the current caller's address as mapped by GetClientIpAddress.
        _ipAddress = GetClientIpAddress();
    }

    [HttpPost("token/pre-provision")]
    public IActionResult TokenPreProvision([FromBody] TokenPreProvisionRequest request)
    {
        ApiResponse response = _mobileAppService.TokenPreProvision(request, _ipAddress);

        // The service chooses the status code, so a failure reaches the client with the code the
        // service picked rather than a fixed 200.
        return StatusCode((int)response.HttpStatusCode, response);
    }

    [HttpPost("token/pre-provision-cancel")]
    public IActionResult TokenPreProvisionCancel([FromBody] TokenPreProvisionCancelRequest request)
    {
        ApiResponse response = _mobileAppService.TokenPreProvisionCancel(request, _ipAddress);

        return StatusCode((int)response.HttpStatusCode, response);
    }

    [HttpPost("token/provision")]
    public IActionResult TokenProvision([FromBody] TokenProvisionRequest request)
    {
        ApiResponse response = _mobileAppService.TokenProvision(request, _ipAddress);

        return StatusCode((int)response.HttpStatusCode, response);
    }

    [HttpPost("token/update")]
    public IActionResult TokenUpdate([FromBody] TokenUpdateRequest request)
    {
        ApiResponse response = _mobileAppService.TokenUpdate(request, _ipAddress);

        return StatusCode((int)response.HttpStatusCode, response);
    }

    [HttpPost("token/remove")]
    public IActionResult TokenRemove([FromBody] TokenRemoveRequest request)
    {
        ApiResponse response = _mobileAppService.TokenRemove(request, _ipAddress);

        return StatusCode((int)response.HttpStatusCode, response);
    }
}

/*
 * Takes JSON POST requests under api/push and hands each one to the push service. Each action
 * returns the service's response object as the body, with the HTTP status code that object
 * carries. The API key attribute is marked not required for the whole class. The send, cancel and
 * is-user-authenticated actions also carry the authorize attribute and pass the authenticated user
 * along.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using CymeDor.Attributes;
using CymeDor.Models;
using CymeDor.Models.Push;
using CymeDor.Services;
using DalsaRo.Configuration;
using SolvoVex.Context;

namespace CymeDor.Controllers;

[Route("api/push")]
[MfaServerApiKey(Required = false)]
[Consumes("application/json")]
public class PushController : SyleLioBaseController
{
    readonly IPushService _pushService;

    public PushController(IHttpContextAccessor accessor,
        SolvoVexContext dbContext,
        IAppSettings config,
        IPushService pushService)
        : base(accessor, dbContext, config)
    {
        _pushService = pushService;
    }

    [HttpPost("send")]
    [MfaServerAuthorize]
    public IActionResult SendPushMessage([FromBody] SendPushMessageRequest request)
    {
        var response = _pushService.SendPushMessage(request, AuthenticatedUser);

        // The status code comes from the service's response instead of a fixed 200, so whatever
        // status the service sets reaches the client.
        return StatusCode((int)response.HttpStatusCode, response);
    }

    [HttpPost("cancel")]
    [MfaServerAuthorize]
    public IActionResult CancelPushMessage([FromBody] CancelPushMessageRequest request)
    {
        var response = _pushService.CancelPushMessage(request, AuthenticatedUser);

        return StatusCode((int)response.HttpStatusCode, response);
    }

    /// <summary>
    /// This is the only action without the authorize attribute.
    /// </summary>
    [HttpPost("response")]
    public IActionResult PushResponse([FromBody] PushResponseRequest request)
    {
        // Unlike the other actions, this one passes no authenticated user, so the response call
        // does not depend on who made the request.
        var response = _pushService.PushResponse(request);

        return StatusCode((int)response.HttpStatusCode, response);
    }

    [HttpPost("is-user-authenticated")]
    [MfaServerAuthorize]
    public IActionResult IsUserAuthenticated([FromBody] IsUserPushAuthenticatedRequest request)
    {
        var response = _pushService.IsUserAuthenticated(request, AuthenticatedUser);

        return StatusCode((int)response.HttpStatusCode, response);
    }
}

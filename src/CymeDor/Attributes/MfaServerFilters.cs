/*
 * Holds two action filters that put who is calling onto a SyleLioBaseController before its action
 * runs. The API key filter turns an X-Api-Key header into the controller's ApiKeyTenant, or ends
 * the request with 401 when a key is required. The authorize filter turns the session id claim of
 * an already authenticated request into the controller's AuthenticatedUser. Both do nothing for
 * actions without their attribute and for controllers of any other type.
 */
using System.Net;
using CymeDor.Controllers;
using CymeDor.Models;
using CymeDor.Constants;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using SolvoVex.Context;
using SolvoVex.Entity;

namespace CymeDor.Attributes;

/// <summary>
/// Resolves the API key of an action that carries MfaServerApiKey into the controller's
/// ApiKeyTenant.
/// </summary>
public class MfaServerApiKeyFilter : IActionFilter
{
    public void OnActionExecuting(ActionExecutingContext context)
    {
        // When there are several attributes, the last one in the endpoint metadata decides whether
        // the key is required.
        var attribute = context.ActionDescriptor.EndpointMetadata.OfType<MfaServerApiKeyAttribute>().LastOrDefault();
        if (attribute == null || context.Controller is not SyleLioBaseController controller)
        {
            return;
        }

        Partner tenant = null;
        string apiKey = context.HttpContext.Request.Headers[MfaServerApiKeyAttribute.HeaderName].FirstOrDefault();
        // Login and key are split at the first colon, and a value at index 0 or no colon skips the
        // lookup; "acme:k:1" gives login "acme" and key "k:1".
        int separator = apiKey?.IndexOf(':') ?? -1;
        if (separator > 0)
        {
            var db = context.HttpContext.RequestServices.GetRequiredService<SolvoVexContext>();
            // The caller's address goes to the lookup as IPv4, and an IPv6-mapped address is
            // turned back into its IPv4 form.
            var clientIp = context.HttpContext.Connection.RemoteIpAddress?.MapToIPv4().ToString();
            tenant = Partner.GetByLoginNameAndKey(db, apiKey.Substring(0, separator), apiKey.Substring(separator + 1), clientIp);
        }

        // An optional key that is missing or unknown leaves ApiKeyTenant null rather than refusing
        // the request.
        if (tenant == null && attribute.Required)
        {
            context.Result = ApiResponse.Unauthorized("A valid X-Api-Key header is required.", ResponseStatusCode.AuthenticationFailed).ActionResult(controller);
            return;
        }
        controller.ApiKeyTenant = tenant;
    }

    public void OnActionExecuted(ActionExecutedContext context)
    {
    }
}

/// <summary>
/// Hands the user of the session that signed in the request (claim "id") to the controller as its
/// AuthenticatedUser.
/// </summary>
public class MfaServerAuthorizeFilter : IActionFilter
{
    public void OnActionExecuting(ActionExecutingContext context)
    {
        if (!context.ActionDescriptor.EndpointMetadata.OfType<MfaServerAuthorizeAttribute>().Any()
            || context.Controller is not SyleLioBaseController controller)
        {
            return;
        }
        var sessionId = context.HttpContext.User.FindFirst("id")?.Value;
        var db = context.HttpContext.RequestServices.GetRequiredService<SolvoVexContext>();
        // The claim holds the primary key of a PartnerUserSsoactivation row, and the user comes
        // from that row's PartnerUserId.
        var session = sessionId == null ? null : db.PartnerUserSsoactivation.Find(int.Parse(sessionId));
        var user = session == null ? null : PartnerUser.GetById(db, session.PartnerUserId);
        if (user == null)
        {
            // A missing claim, session or user ends the request with a bare 401 and no ApiResponse
            // body.
            context.Result = new StatusCodeResult((int)HttpStatusCode.Unauthorized);
            return;
        }
        // The session row rides along on the user, so actions can read it without another lookup.
        user.Session = session;
        controller.AuthenticatedUser = user;
    }

    public void OnActionExecuted(ActionExecutedContext context)
    {
    }
}

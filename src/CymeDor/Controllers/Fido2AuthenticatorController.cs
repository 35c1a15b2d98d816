/*
 * Lists and deletes a user's stored FIDO authenticators, with the user identified by a session
 * token sent in a request header. Both actions first find an unexpired session row whose mobile
 * session token matches the header and whose partner is the API-key tenant. The literal "JWT" is
 * refused because AuthController stores that value on every session it creates at login, so it
 * would match many rows. Device rows are then limited to that session's partner and user.
 */
namespace CymeDor.Controllers;

using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using CymeDor.Attributes;
using DalsaRo.Configuration;
using SolvoVex.Context;
using SolvoVex.Entity;

/// <summary>FIDO 2.0 Web Services controller.</summary>
/// <seealso cref="SyleLioBaseController"/>
[Route("api/fido/v2")]
[MfaServerApiKey(Required = true)]
[Consumes("application/json")]
public class Fido2AuthenticatorController : SyleLioBaseController
{
    public Fido2AuthenticatorController(IHttpContextAccessor accessor, SolvoVexContext dbContext, IAppSettings config) : base(accessor, dbContext, config)
    {
    }

    /// <summary>
    /// Get all FIDO Authenticators for the session token.
    /// </summary>
    /// <param name="sessionToken">Session token.</param>
    /// <returns>Authenticators.</returns>
    [HttpPost]
    [Route("authenticator/list")]
    public JArray GetAuthenticators([FromHeader] string sessionToken)
    {
        List<DeviceFidoapp>? devices = null;
        JArray jArrayList = new JArray();
        PartnerUserSsoactivation session = null;

        // A null or "JWT" token leaves the session null, which yields an empty array.
        if (sessionToken != null && sessionToken != "JWT")
        {
            var now = DateTime.Now;
            var partnerId = ApiKeyTenant.Id;
            // A null expiration counts as never expiring; the comparison uses local time, as
            // AuthController does when it sets the expiration.
            session = (from x in DbContext.PartnerUserSsoactivation
                       where x.SsoMobileSessionToken == sessionToken
                             && x.PartnerId == partnerId
                             && (x.SessionTokenExpiration == null || x.SessionTokenExpiration > now)
                       select x).FirstOrDefault();
        }

        if (session != null)
        {
            // Rows missing either the key handle or the public key are skipped.
            devices = (from device in DbContext.DeviceFidoapp
                       where device.PartnerId == session.PartnerId && device.PartnerUserId == session.PartnerUserId && device.KeyHandleB64 != null && device.AppIdEcc256publicCertB64 != null
                       select device).ToList();
        }

        if (devices != null)
        {
            foreach (var device in devices)
            {
                // lastUpdated is formatted with the server's current culture, so its text varies
                // with that setting.
                JObject appInfo = new JObject
                {
                    { "publicKeyBase64", new JValue(device.AppIdEcc256publicCertB64) },
                    { "keyHandle", new JValue(device.KeyHandleB64) },
                    { "lastUpdated", new JValue(device.LastUpdateDate.ToString(System.Globalization.CultureInfo.CurrentCulture)) }
                };
                jArrayList.Add(appInfo);
            }
        }

        // A missing or unknown session and a user with no devices all give the same empty array,
        // not an error.
        return jArrayList;
    }

    /// <summary>
    /// Delete FIDO Authenticator with specified session token and key handle.
    /// </summary>
    /// <param name="sessionToken">Session token.</param>
    /// <param name="keyHandle">Key handle.</param>
    /// <returns>An HTTP status code.</returns>
    [HttpGet]
    [Route("authenticator/delete")]
    public IActionResult RemoveAuthenticator([FromHeader] string sessionToken, [FromQuery] string keyHandle)
    {
        PartnerUserSsoactivation? session = null;
        if (sessionToken != null && sessionToken != "JWT")
        {
            var now = DateTime.Now;
            var partnerId = ApiKeyTenant.Id;
            session = (from x in DbContext.PartnerUserSsoactivation
                       where x.SsoMobileSessionToken == sessionToken
                             && x.PartnerId == partnerId
                             && (x.SessionTokenExpiration == null || x.SessionTokenExpiration > now)
                       select x).FirstOrDefault();
        }

        if (session != null)
        {
            // The key handle is matched only within the session's own partner and user, so other
            // users' devices cannot be removed.
            var app = (from x in DbContext.DeviceFidoapp
                       where x.KeyHandleB64 == keyHandle && x.PartnerId == session.PartnerId && x.PartnerUserId == session.PartnerUserId
                       select x).FirstOrDefault();

            // An unmatched key handle removes nothing, yet the request still reports success.
            if (app != null) {
                DbContext.DeviceFidoapp.Remove(app);
            }
 
            DbContext.SaveChanges();
        }
        else
        {
            // An invalid or expired token gives 400, not 401.
            return this.BadRequest("Not authorized.");
        }

        return this.Ok("Authenticator removed.");
    }
}

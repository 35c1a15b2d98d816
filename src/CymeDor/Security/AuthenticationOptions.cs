/*
 * Implements an ASP.NET Core authentication scheme that takes a bearer value from the
 * Authorization header and maps it to a partner user's SSO activation record. A value with three
 * dot-separated parts is validated as a JWT with the scheme's TokenValidationParameters and
 * resolved through its "id" claim; any other value is looked up as an OAuth token. A missing or
 * expired record fails authentication. Otherwise a ticket is built with the record id, the raw
 * token as the name, and the user's role. Any exception becomes a failure carrying its message.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using SolvoVex.Context;
using SolvoVex.Entity;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using System.Text.Encodings.Web;
using System.Threading.Tasks;

namespace CymeDor.Security
{
    /// <summary>
    /// Adds nothing to JwtBearerOptions; the handler reads its TokenValidationParameters.
    /// </summary>
    public class PelreZaAuthenticationOptions : JwtBearerOptions
    {
    }

    public class PelreZaAuthenticationHandler : AuthenticationHandler<PelreZaAuthenticationOptions>
    {
        private readonly SolvoVexContext DbContext;
        public PelreZaAuthenticationHandler(IOptionsMonitor<PelreZaAuthenticationOptions> options,
                                                ILoggerFactory logger, UrlEncoder encoder,
                                                ISystemClock clock, SolvoVexContext dbContext) : base(options, logger, encoder, clock)
        {

            DbContext = dbContext;
        }

        protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            try
            {
                // Takes the last space-separated piece, so "Bearer abc" gives "abc", and a header
                // with no space is used whole.
                string token = Request.Headers["Authorization"].FirstOrDefault()?.Split(" ", StringSplitOptions.None).Last();
                if (string.IsNullOrEmpty(token))
                    return AuthenticateResult.Fail("Unauthorized");

                PartnerUserSsoactivation ssoToken = null;
                // For example, "a.b.c" takes the JWT path and "abc" takes the OAuth lookup.
                if (token.Split(".", StringSplitOptions.None).Length == 3)
                {
                    var tokenHandler = new JwtSecurityTokenHandler();
                    // Throws when validation fails, and the catch below turns that into a failed
                    // result.
                    tokenHandler.ValidateToken(token, Options.TokenValidationParameters, out SecurityToken validatedToken);
                    var jwtToken = (JwtSecurityToken)validatedToken;
                    // First throws if there is no "id" claim and int.Parse throws on a non-numeric
                    // value; both end in the catch.
                    int id = int.Parse(jwtToken.Claims
                        .First(claim => claim.Type == "id").Value);

                    ssoToken = await DbContext.PartnerUserSsoactivation.FindAsync(id);
                } 
                else
                    ssoToken = PartnerUserSsoactivation.GetByOAuthToken(DbContext, token);

                if (ssoToken is null || ssoToken.IsExpired)
                    return AuthenticateResult.Fail("Unauthorized");

                PartnerUser user = PartnerUser.GetById(DbContext, ssoToken.PartnerUserId);

                // The name claim holds the raw token itself, and the role claim comes from the
                // user record.
                var claims = new List<Claim> 
                {   new Claim("id", ssoToken.Id.ToString()),
                    new Claim(ClaimTypes.Name, token),
                    new Claim(ClaimTypes.Role, user.GetRole()) };

                var identity = new ClaimsIdentity(claims, Scheme.Name);
                var principal = new GenericPrincipal(identity, new string[] { user.GetRole() });
                var ticket = new AuthenticationTicket(principal, Scheme.Name);

                return AuthenticateResult.Success(ticket);
            }
            catch (Exception ex)
            {
                return AuthenticateResult.Fail(ex.Message);
            }
        }
    }
}

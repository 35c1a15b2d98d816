namespace CymeDor.Controllers;

using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.IdentityModel.Tokens;
using CymeDor.Attributes;
using CymeDor.Constants;
using CymeDor.FIDO.FIDO2;
using CymeDor.Logging;
using CymeDor.Models;
using CymeDor.Models.Otp;
using CymeDor.Services;
using CymeDor.Utility;
using SolvoVex.Context;
using DalsaRo;
using DalsaRo.Configuration;
using SolvoVex.Entity;

/// <summary>
/// Authentication Controller
/// </summary>
[Route("api/auth")]
[Consumes("application/json")]
public class AuthController : SyleLioBaseController
{
    /// <summary>
    /// The web service's logger.
    /// </summary>
    private static readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof(AuthController));

    private readonly IOtpService _otpService;

    /// <summary>
    /// Initializes a new instance of the <see cref="AuthController"/> class.
    /// </summary>
    /// <param name="accessor">http context accessor.</param>
    /// <param name="dbContext">MFA Server database context.</param>
    /// <param name="otpService">OTP service.</param>
    /// <param name="config">Represent readonly static properties that hold values of the appsettings.Production.api.json.</param>
    public AuthController(IHttpContextAccessor accessor, SolvoVexContext dbContext, IOtpService otpService, IAppSettings config) : base(accessor, dbContext, config)
    {
        _otpService = otpService;
 
    }

    /// <summary>
    /// Authenticate user logging in using username and password.
    /// </summary>
    /// <param name="request">User authentication request.</param>
    /// <returns>The user's identity on success; BadRequestResult otherwise.</returns>
    [HttpPost]
    [Route("user/authenticate")]
    public IActionResult AuthenticateUser([FromBody] UserAuthenticationRequest request)
    {
        _log.DebugWithContext($"(api/auth/user/authenticate): START: username: {request.Username}", "AuthenticateUser");

        // Declared outside the try so that a null value after the catch blocks is the single
        // signal that sign-in failed.
        PartnerUser? user = null;
        try
        {
            // Authenticate user credentials.
            user = PartnerUser.GetByUsernameOrOAuthTokenAndPassword(DbContext, AppSettings, ApiKeyTenant, request.Username, request.Password);
            Log.Audit(DbContext, new PartnerUserAudit(ApiKeyTenant.Id, user.Id)
            {
                Type = AuditType.Login,
                Action = (int)AuditAction.Auth,
                Severity = Severity.Info,
                ResultCode = 0,
                PrintedSerialNumber = string.Empty,
                Ipv4 = GetClientIpAddress(),
                Result = $"User {request.Username} authenticated.",
            }, "AuthenticateUser");
        }
        catch (AuthenticationException ex)
        {
            // Failed logins are audited against the user carried on the exception, so the attempt
            // is recorded even though no user was returned.
            Log.Audit(DbContext, new PartnerUserAudit(ex.User)
            {
                Type = AuditType.Login,
                Action = (int)AuditAction.Login,
                Severity = Severity.Error,
                ResultCode = (int)ResponseStatusCode.AuthenticationFailed,
                PrintedSerialNumber = string.Empty,
                Ipv4 = GetClientIpAddress(),
                Result = $"Login failed for {request.Username}. {ex.Message}.",
            }, "AuthenticateUser");
        }
        catch (Exception ex)
        {
            // Unexpected failures are audited with no user or tenant, because nothing about the
            // caller could be resolved.
            Log.Audit(DbContext, new PartnerUserAudit()
            {
                Type = AuditType.Login,
                Action = (int)AuditAction.Login,
                Severity = Severity.Faulted,
                ResultCode = (int)ResponseStatusCode.UnhandledException,
                PrintedSerialNumber = string.Empty,
                Ipv4 = GetClientIpAddress(),
                Result = $"Login processing failed for {request.Username}. {ex.Message}.",
            }, "AuthenticateUser");
        }

        // Any failure above, whether an authentication error or an unexpected exception, has
        // already been audited and leaves user null, so every failed sign-in gets the same generic
        // 400 and the caller cannot tell the causes apart.
        if (user == null)
        {
            // This is the only non-OK exit. It is reached only when the lookup or audit threw
            // before user was assigned.
            return ApiResponse.BadRequest("Authentication failed.", ResponseStatusCode.PartnerUserLoginFailed).ActionResult(this);
        }
        // Create a new MFA Server Knowledge Factor session.
        PartnerUserSsoactivation session = new PartnerUserSsoactivation()
        {
            PartnerId = this.ApiKeyTenant.Id,
            PartnerUserId = user.Id,
            ProvisionClientIpAddress = this.ApiKeyTenant.ConnectedServerIp,
            UniqueId = Guid.NewGuid().ToString(),
            SecureSsoOption = -1,
            SsoName = user.LoginName,
            SsoMobileSessionToken = "JWT",
            SessionTokenType = (short)SessionType.Jwt,
            SessionTokenExpiration = DateTime.Now.AddMinutes(30.0),
        };

        // The session has to be attached before the token is built, because the "id" claim is read
        // from user.Session.
        user.Session = session;
        user.Tenant = ApiKeyTenant;

        // The session row must be saved first so that its database-generated Id exists. Without
        // SaveChanges the "id" claim would carry an unassigned value.
        this.DbContext.PartnerUserSsoactivation.Add(session);
        this.DbContext.SaveChanges();

        JwtSecurityTokenHandler tokenHandler = new JwtSecurityTokenHandler();
        // The signing key is the ASCII bytes of the configured secret. Any token verifier must
        // derive the key the same way, or signatures will not match.
        byte[] tokenKey = Encoding.ASCII.GetBytes(AppSettings.JWT.SecretKey);
        SecurityTokenDescriptor tokenDescriptor = new SecurityTokenDescriptor()
        {
            Subject = new ClaimsIdentity(new Claim[]
            {
                new Claim("id", user.Session.Id.ToString()),
                new Claim(ClaimTypes.Role, user.GetRole()),
            }),
            Expires = DateTime.UtcNow.AddMinutes(30.0),
            SigningCredentials = new SigningCredentials(new SymmetricSecurityKey(tokenKey), SecurityAlgorithms.HmacSha256),
        };

        var token = tokenHandler.CreateToken(tokenDescriptor);
        var tokenString = tokenHandler.WriteToken(token);
        // The session expiry is in local time while the token's Expires is in UTC. Both are 30
        // minutes from now, so this yields about 1,800,000 ms less the time already spent in this
        // method.
        TimeSpan timeout = user.Session.SessionTokenExpiration.Value - DateTime.Now;

        Dictionary<string, string> result = new Dictionary<string, string>
        {
            { "status", "ok" },
            { "token", tokenString },
            { "timeoutMilliseconds", timeout.TotalMilliseconds.ToString(System.Globalization.CultureInfo.CurrentCulture) },
            { "loggedInUser", user.LoginName },
        };
        var resp = ApiResponse.OkSuccess(string.Empty, result);
        return this.StatusCode((int)resp.HttpStatusCode, resp);
    }

    /// <summary>
    /// Send OTP via SMS.
    /// </summary>
    /// <param name="request">The request, specifying user authentication and the authenticated user as well as the tenant.</param>
    /// <returns>The response.</returns>
    [HttpPost]
    [Route("otp/request/sms")]
    public IActionResult OtpRequestSms([FromBody] SendOtpRequest request)
    {
        _log.DebugWithContext($"(api/auth/otp/request/sms): START", "OtpRequestSms");
        // The channel names are passed to the OTP service as plain strings. Voice requests use
        // "call" rather than "voice", so the route name and the channel key differ.
        var resp = this._otpService.OtpRequest("sms", request, this.ApiKeyTenant);
        return this.StatusCode((int)resp.HttpStatusCode, resp);
    }

    /// <summary>
    /// Send OTP via email.
    /// </summary>
    /// <param name="request">The request, specifying user authentication and the authenticated user as well as the tenant.</param>
    /// <returns>The response.</returns>
    [HttpPost]
    [Route("otp/request/email")]
    public IActionResult OtpRequestEmail([FromBody] SendOtpRequest request)
    {
        _log.DebugWithContext($"(api/auth/otp/request/email): START", "OtpRequestEmail");
        var resp = this._otpService.OtpRequest("email", request, this.ApiKeyTenant);
        return this.StatusCode((int)resp.HttpStatusCode, resp);
    }

    /// <summary>
    /// Send OTP via voice call (placed by bot).
    /// </summary>
    /// <param name="request">The request, specifying user authentication and the authenticated user as well as the tenant.</param>
    /// <returns>The response.</returns>
    [HttpPost]
    [Route("otp/request/voice")]
    public IActionResult OtpRequestVoice([FromBody] SendOtpRequest request)
    {
        _log.DebugWithContext($"(api/auth/otp/request/voice): START", "OtpRequestVoice");
        var resp = this._otpService.OtpRequest("call", request, this.ApiKeyTenant);
        return this.StatusCode((int)resp.HttpStatusCode, resp);
    }

    /// <summary>
    /// Validate OTP.
    /// </summary>
    /// <param name="request">The request, specifying user authentication and the authenticated user as well as the tenant.</param>
    /// <returns>The response.</returns>
    [HttpPost]
    [Route("otp/validate")]
    public IActionResult OtpValidate([FromBody] ValidateOtpRequest request)
    {
        _log.DebugWithContext($"(api/auth/otp/validate): START", "OtpValidate");
        var resp = this._otpService.OtpValidate(request, this.ApiKeyTenant);
        return this.StatusCode((int)resp.HttpStatusCode, resp);
    }

    /// <summary>
    /// Activate OTP.
    /// </summary>
    /// <param name="request">The request, specifying activation identfier and the initial OTP.</param>
    /// <returns>The response.</returns>
    [HttpPost]
    [Route("otp/activate")]
    [MfaServerAuthorize(Roles = "tenant admin, super admin")]
    public IActionResult OtpActivate([FromBody] ActivateOtpRequest request)
    {
        _log.DebugWithContext($"(api/auth/otp/activate): START", "OtpActivate");
        // Activation records the admin who acted and the client IP, unlike the request and
        // validate calls, which pass only the API-key tenant.
        var resp = this._otpService.OtpActivate(request, this.AuthenticatedUser, this.GetClientIpAddress());
        return this.StatusCode((int)resp.HttpStatusCode, resp);
    }

    /// <summary>Sync OTP.</summary>
    /// <param name="request">The request.</param>
    /// <returns>The response.</returns>
    [HttpPost]
    [Route("otp/sync")]
    [MfaServerAuthorize(Roles = "tenant admin, super admin")]
    public IActionResult OtpSync([FromBody] ActivateOtpRequest request)
    {
        _log.DebugWithContext($"(api/auth/otp/sync): START", "OtpSync");
        // Sync uses the same request type as activation, so both take an activation identifier
        // together with OTPs.
        var resp = this._otpService.OtpSync(request, this.AuthenticatedUser, this.GetClientIpAddress());
        return this.StatusCode((int)resp.HttpStatusCode, resp);
    }
}

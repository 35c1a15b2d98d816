/*
 * Configures and starts the web API. log4net is loaded from log4net.config in the application
 * directory, and the AppSettings section is bound and registered as a singleton. Two MySQL
 * contexts and the scoped services are then registered, and every controller runs behind the API
 * key and authorization filters. Requests are authenticated by the custom scheme using
 * symmetric-key token validation, and the middleware runs authentication, then authorization, then
 * the controllers.
 */
using System.Reflection;
using System.Text;
using Asp.Versioning;
using CymeDor.Attributes;
using CymeDor.Security;
using CymeDor.Services;
using DalsaRo.Configuration;
using FidoMdsDb.Context;
using log4net;
using log4net.Config;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using SolvoVex.Context;

var builder = WebApplication.CreateBuilder(args);

XmlConfigurator.Configure(LogManager.GetRepository(Assembly.GetEntryAssembly()), new FileInfo(Path.Combine(AppContext.BaseDirectory, "log4net.config")));

// When the section is absent, Get returns null and a default AppSettings is used instead; services
// resolving IAppSettings receive this same instance.
var appSettings = builder.Configuration.GetSection("AppSettings").Get<AppSettings>() ?? new AppSettings();
builder.Services.AddSingleton<IAppSettings>(appSettings);
builder.Services.AddHttpContextAccessor();

// Both contexts use the fixed server version from SolvoVexContext, and their connection strings
// are read by the names MFA and FIDOMDS.
builder.Services.AddDbContext<SolvoVexContext>(options =>
    options.UseMySql(builder.Configuration.GetConnectionString("MFA"), SolvoVexContext.MariaDbVersion));
builder.Services.AddDbContext<FidoMdsDbContext>(options =>
    options.UseMySql(builder.Configuration.GetConnectionString("FIDOMDS"), SolvoVexContext.MariaDbVersion));

builder.Services.AddScoped<IOtpService, OtpService>();
builder.Services.AddScoped<IAdminTokenService, AdminTokenService>();
builder.Services.AddScoped<IAdminUserService, AdminUserService>();
builder.Services.AddScoped<IFido2Service, Fido2Service>();
builder.Services.AddScoped<IFido2RegistrationService, Fido2RegistrationService>();
builder.Services.AddScoped<IFido2AuthenticationService, Fido2AuthenticationService>();
builder.Services.AddScoped<IUafRegistrationService, UafRegistrationService>();
builder.Services.AddScoped<IUafAuthenticationService, UafAuthenticationService>();
builder.Services.AddScoped<IMobileAppService, MobileAppService>();
builder.Services.AddScoped<IPushService, PushService>();
// The FCM endpoint is a static field set once at startup, so it applies process-wide; when the
// setting is blank, the field keeps whatever value it already has.
if (!string.IsNullOrWhiteSpace(appSettings.FIDO.Common.FcmEndPoint))
{
    PushNotification.Push.FCM.FcmSend.EndPoint = appSettings.FIDO.Common.FcmEndPoint;
}

builder.Services.AddControllers(options =>
{
    // Added globally, these filters run for every controller action, with the API key filter
    // registered first.
    options.Filters.Add<MfaServerApiKeyFilter>();
    options.Filters.Add<MfaServerAuthorizeFilter>();
}).AddNewtonsoftJson();

builder.Services.AddApiVersioning(options =>
{
    // Requests that name no API version are treated as version 24.01.
    options.DefaultApiVersion = new ApiVersion(24.01);
    options.AssumeDefaultVersionWhenUnspecified = true;
}).AddMvc();

// Session tokens: HS256 JWTs signed with JWT.SecretKey (or OAuth tokens), accepted only while
// their stored session lasts.
builder.Services.AddAuthentication(MfaServerAuthorizeAttribute.Scheme)
    .AddScheme<PelreZaAuthenticationOptions, PelreZaAuthenticationHandler>(MfaServerAuthorizeAttribute.Scheme, options =>
    {
        // With ClockSkew at zero, a token is rejected the moment it expires. Issuer and audience
        // are not checked, only the signing key. Encoding.ASCII turns any non-ASCII character of
        // the secret into '?'.
        options.TokenValidationParameters = new TokenValidationParameters
        {
            ValidateIssuerSigningKey = true,
            IssuerSigningKey = new SymmetricSecurityKey(Encoding.ASCII.GetBytes(appSettings.JWT.SecretKey ?? string.Empty)),
            ValidateIssuer = false,
            ValidateAudience = false,
            ClockSkew = TimeSpan.Zero
        };
    });
builder.Services.AddAuthorization();

var app = builder.Build();

// Authentication must come before authorization so that the user principal exists when
// authorization checks it.
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();

app.Run();

/// <summary>The program's entry class, named for the test host.</summary>
public partial class Program
{
}

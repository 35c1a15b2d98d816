/*
 * Base for the API controllers. It is marked with MfaServerApiKey, keeps the database context and
 * the concrete settings, holds the tenant and user properties that derived controllers read, and
 * resolves the caller's IP address.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.IdentityModel.Tokens;
using CymeDor.Attributes;
using CymeDor.Models;
using DalsaRo.Configuration;
using SolvoVex.Context;
using SolvoVex.Entity;
using Partner = SolvoVex.Entity.Partner;

namespace CymeDor.Controllers;

[MfaServerApiKey]
public abstract class SyleLioBaseController : Controller
{
    readonly IHttpContextAccessor _accessor;
    private readonly SolvoVexContext _dbContext;
    readonly AppSettings? _appSettings;
    internal Partner? ApiKeyTenant { get; set; }
    internal PartnerUser? AuthenticatedUser { get; set; }
    protected SolvoVexContext DbContext => _dbContext;

    protected AppSettings? AppSettings => _appSettings;

    /// <summary>
    /// Leaves every field unset, so DbContext, AppSettings and GetClientIpAddress depend on the
    /// other constructor.
    /// </summary>
    protected SyleLioBaseController()
    {

    }

    protected SyleLioBaseController(IHttpContextAccessor accessor,
        SolvoVexContext dbContext, IAppSettings appSettings)
    {
        _accessor = accessor;
        _dbContext = dbContext;
        // The cast throws InvalidCastException if some other IAppSettings implementation is
        // injected.
        _appSettings = (AppSettings)appSettings;
    }

    protected string? GetClientIpAddress()
    {
        string? ipAddress = _accessor.HttpContext!.Connection.RemoteIpAddress!.MapToIPv4().ToString();

        return ipAddress;
    }
}

/*
 * Serves a readiness probe at /Status and /api/Status. It checks both databases, the settings and
 * the license, and reports each as OK or FAILED. When the settings allow, it adds connection
 * details with passwords masked. It returns 503 if any check fails.
 */
using FidoMdsDb.Context;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using CymeDor.Models;
using CymeDor.Utility;
using DalsaRo.Configuration;
using SolvoVex.Context;

namespace CymeDor.Controllers;

public class StatusController : Controller
{
    readonly SolvoVexContext _mfaDbContext;
    readonly FidoMdsDbContext _fidomdsDbContext;
    readonly IConfiguration _config;
    readonly IAppSettings _appSettings;

    public StatusController(
        SolvoVexContext dbContext,
        FidoMdsDbContext fidomdsDbContext,
        IConfiguration configuration,
        IAppSettings appSettings)
    {
        _mfaDbContext = dbContext;
        _appSettings = appSettings;
        _config = configuration;
        _fidomdsDbContext = fidomdsDbContext;
    }

    [HttpGet("[controller]")]
    [HttpGet("api/[controller]")]
    public IActionResult GetStatus()
    {
        var status = new ProbeStatus()
        {
            MfaDatabaseStatus = _mfaDbContext.Database.CanConnect() ? "OK" : "FAILED",
            FidoMdsDatabaseStatus = _fidomdsDbContext.Database.CanConnect() ? "OK" : "FAILED",
            ConfigurationStatus = _appSettings.IsValid() ? "OK" : "FAILED",
            LicenseStatus = MfaServerLicense.Instance(_appSettings).IsValid() ? "OK": "FAILED"
        };

        // The details include connection strings, so passwords are masked by
        // RedactConnectionString before they are returned.
        if (_appSettings.ShowStatusDetails)
        {
            status.Details = new ProbeStatus.DetailsData()
            {
                MFA = RedactConnectionString(_mfaDbContext.Database.GetConnectionString()),
                FIDOMDS = RedactConnectionString(_fidomdsDbContext?.Database.GetConnectionString()),
                KeyVaultAuthenticationMethod = _config["AzureKeyVault:AuthenticationMethod"],
                KeyVaultName = _config["AzureKeyVault:KeyVaultName"]
            };
        }

        // The checks run again here instead of reading the strings above, so each of the four must
        // pass again for a 200.
        if (!_mfaDbContext.Database.CanConnect()
            || !_fidomdsDbContext.Database.CanConnect()
            || !MfaServerLicense.Instance(_appSettings).IsValid()
            || !_appSettings.IsValid())
        {
            return StatusCode(503, status);
        }

        return Ok(status);
    }

    /// <summary>
    /// Splits on semicolons and replaces the value of any Password= or Pwd= entry with ***,
    /// matching without regard to case or leading spaces. Other entries, and the key's own casing
    /// and spacing, are kept; for example, Server=db; pwd=a=b becomes Server=db; pwd=***. Null or
    /// empty input comes back unchanged.
    /// </summary>
    private static string? RedactConnectionString(string? connectionString)
    {
        if (string.IsNullOrEmpty(connectionString)) return connectionString;

        // Simple approach: find Password= or Pwd= and redact the value
        var parts = connectionString.Split(';');

        for (int i = 0; i < parts.Length; i++)
        {
            var trimmed = parts[i].TrimStart();
            if (trimmed.StartsWith("Password=", StringComparison.OrdinalIgnoreCase) ||
                trimmed.StartsWith("Pwd=", StringComparison.OrdinalIgnoreCase))
            {
                // Splitting into at most two parts keeps the key intact even when the value itself
                // contains =.
                var keyValue = parts[i].Split('=', 2);
                if (keyValue.Length == 2)
                {
                    parts[i] = keyValue[0] + "=***";
                }
            }
        }

        return string.Join(";", parts);
    }
}

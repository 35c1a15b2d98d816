/*
 * Answers GET api/Home with a health summary: whether the app settings are valid, whether the
 * database accepts a connection, and the build date.
 */
using log4net;
using Microsoft.AspNetCore.Mvc;
using DalsaRo.Configuration;
using CymeDor.Logging;
using CymeDor.Utility;
using SolvoVex.Context;

namespace CymeDor.Controllers;

[ApiController, Route("api/[controller]")]
public class HomeController : ControllerBase
{
    private readonly IAppSettings _appSettings;
    private readonly SolvoVexContext db;
    private static readonly ILog _log = LogManager.GetLogger(typeof(HomeController));

    public HomeController(IAppSettings appSettings, SolvoVexContext dbContext)
    {
        _appSettings = appSettings;
        db = dbContext;
    }

    [HttpGet]
    public IActionResult Index()
    {
        // The status line is good only when both checks pass; the two flags below run the checks
        // again to report each one separately.
        bool status = _appSettings.IsValid() && db.Database.CanConnect();
        var info = new Dictionary<string, string>
        {
            { "status", status ? "We're all good here." : "There is a problem. See below." },
            { "appsettings_is_valid", _appSettings.IsValid() ? "yes": "NO" },
            { "database_can_connect", db.Database.CanConnect() ? "yes" : "NO" },
            { "version", SetBuildDate() }
        };

        return Ok(info);
    }

    /// <summary>
    /// Returns the build date from CommonUtility and logs it at info level on every call.
    /// </summary>
    public static string SetBuildDate()
    {
        string buildDate = CommonUtility.GetBuildDate();
        _log.InfoWithContext(buildDate);
        return buildDate;
    }
}

using System.Runtime.CompilerServices;
using log4net;
using SolvoVex.Context;
using SolvoVex.Entity;

namespace CymeDor.Utility;

public static class Log
{
    private static readonly ILog _log = LogManager.GetLogger(typeof(Log));

    /// <summary>
    /// Writes the audit row and its log line; a failure to save is logged, never thrown, so
    /// auditing cannot break the request it records.
    /// </summary>
    public static void Audit(SolvoVexContext db, PartnerUserAudit audit, [CallerMemberName] string methodName = "", [CallerLineNumber] int lineNumber = 0)
    {
        _log.Info($"[{methodName}:{lineNumber}] audit type={audit.Type} action={audit.Action} severity={audit.Severity} code={audit.ResultCode}: {audit.Result}");
        try
        {
            if (audit.Date == default)
            {
                audit.Date = DateTime.Now;
            }
            db.PartnerUserAudit.Add(audit);
            db.SaveChanges();
        }
        catch (Exception ex)
        {
            db.Entry(audit).State = Microsoft.EntityFrameworkCore.EntityState.Detached;
            _log.Error($"[{methodName}:{lineNumber}] audit not saved: {ex.Message}");
        }
    }
}

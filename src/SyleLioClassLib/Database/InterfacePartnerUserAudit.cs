using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SyleLioClassLib.Constants;

namespace SyleLioClassLib.Database
{
    // Data access only the SOAP doors of the 008 site call (PribeRio, DalriTra, EventLogSyncServiceLib).

    public partial class InterfacePartnerUserAudit : InterfaceBase
    {
        /// <summary>
        /// The tenant's oldest audit row not yet handed out (RemoteSyncDate null) whose severity
        /// the flags select ("1"): success (Success), error (Error, High, Severe), warning
        /// (Warning, Medium), action required (Attention), info (Info, Debug). Null when none.
        /// Runs on a connection of its own.
        /// </summary>
        public TablePartnerUserAudit SelectPartnerUserAuditListRemote(int partnerId, string success, string error, string warning, string actionRequired, string info)
        {
            // the severities the flags select
            List<short> severities = new List<short>();
            AddSelectedSeverities(severities, success, AuditSeverity.Success);
            AddSelectedSeverities(severities, error, AuditSeverity.Error, AuditSeverity.High, AuditSeverity.Severe);
            AddSelectedSeverities(severities, warning, AuditSeverity.Warning, AuditSeverity.Medium);
            AddSelectedSeverities(severities, actionRequired, AuditSeverity.Attention);
            AddSelectedSeverities(severities, info, AuditSeverity.Info, AuditSeverity.Debug);
            if (severities.Count == 0)
            {
                return null;
            }

            // the oldest such row not handed out yet
            Connection conn = new Connection();
            try
            {
                return Try(() =>
                {
                    if (!conn.Connect(true))
                    {
                        throw new InvalidOperationException(conn.GetLastError());
                    }

                    return RowMapper.First<TablePartnerUserAudit>(conn.Select(
                        "SELECT * FROM [PartnerUserAudit] WHERE [Partner Id]=@p0 AND [RemoteSyncDate] IS NULL AND FIND_IN_SET([Severity], @p1) > 0 ORDER BY [Id] LIMIT 1",
                        partnerId, string.Join(",", severities)));
                });
            }
            finally
            {
                conn.CloseConnection();
            }
        }

        /// <summary>Adds the severities when their flag is "1".</summary>
        private static void AddSelectedSeverities(List<short> severities, string flag, params AuditSeverity[] values)
        {
            if (flag == "1")
            {
                foreach (AuditSeverity value in values)
                {
                    severities.Add((short)value);
                }
            }
        }

        /// <summary>The API key names the tenant's audit rows hold (every tenant's for -1), sorted.</summary>
        public List<string> GetDistinctApiKeyNames(Connection conn, int partnerId)
        {
            return Try(() =>
            {
                DataTable rows = conn.Select(
                    "SELECT DISTINCT [ApiKeyName] FROM [PartnerUserAudit] WHERE [ApiKeyName] IS NOT NULL AND [ApiKeyName] <> '' " +
                    "AND (@p0 = -1 OR [Partner Id] = @p0) ORDER BY [ApiKeyName]", partnerId);
                return rows.Rows.Cast<DataRow>().Select(row => Convert.ToString(row[0])).ToList();
            });
        }

        /// <summary>The caller addresses (IPv4, else IPv6) the tenant's audit rows hold (every tenant's for -1), sorted.</summary>
        public List<string> GetDistinctIpAddresses(Connection conn, int partnerId)
        {
            return Try(() =>
            {
                DataTable rows = conn.Select(
                    "SELECT DISTINCT COALESCE(NULLIF([IPv4], ''), [IPv6]) AS [Address] FROM [PartnerUserAudit] " +
                    "WHERE COALESCE(NULLIF([IPv4], ''), [IPv6]) <> '' AND (@p0 = -1 OR [Partner Id] = @p0) ORDER BY [Address]", partnerId);
                return rows.Rows.Cast<DataRow>().Select(row => Convert.ToString(row[0])).ToList();
            });
        }
    }
}

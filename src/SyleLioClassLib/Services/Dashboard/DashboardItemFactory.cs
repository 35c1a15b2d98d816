/*
 * Supplies the query behind each start-page widget. The constructor pairs every DashboardItem it
 * handles with a private static method of one common signature, so DashboardItemRule can store it
 * as a Func and run it on a connection it opens. Each method sends one parameterised statement
 * through Query and gets back a DataSet holding a single table, with @p0 always the tenant id. The
 * summary widgets count rows from this week's, last week's and this month's start, which WeekStart
 * and MonthStart work out. The period and API-key widgets group sign-ins over the caller's date
 * range.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Web;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Extensions;

namespace SyleLioClassLib.Services.Dashboard
{
    /// <summary>
    /// The data rules of the start page's widgets: each counts MfaDb rows of a tenant (-1: every
    /// tenant). Sign-ins are the audit rows of OTP and push validations (AuditAction 4 and 24),
    /// successful when their result code is 0. "This week" starts on the Sunday and "this month"
    /// on the first of the admin's calendar (its time zone).
    /// </summary>
    public class DashboardItemFactory
    {
        private const string SignInRows = "[Action] IN (4, 24) AND (@p0 = -1 OR [Partner Id] = @p0)";

        public DashboardItemFactory()
        {
            // A caller picks the rule whose Applies matches the requested widget, so an item left
            // out of this list has no rule to find.
            Rules = new List<DashboardItemRule>
            {
                new DashboardItemRule(DashboardItem.Authentications, GetAuthentications),
                new DashboardItemRule(DashboardItem.SystemAlerts, GetSystemAlerts),
                new DashboardItemRule(DashboardItem.Tokens, GetTokens),
                new DashboardItemRule(DashboardItem.Users, GetUsers),
                new DashboardItemRule(DashboardItem.AuthenticationsByDateRangeDaily, GetAuthenticationsByDay),
                new DashboardItemRule(DashboardItem.AuthenticationsByDateRangeWeekly, GetAuthenticationsByWeek),
                new DashboardItemRule(DashboardItem.AuthenticationsByDateRangeMonthly, GetAuthenticationsByMonth),
                new DashboardItemRule(DashboardItem.AuthenticationsByApiKeyAndIp, GetAuthenticationsByApiKeyAndIp)
            };
        }

        public IEnumerable<DashboardItemRule> Rules { get; }

        /// <summary>
        /// Like every query method here, it takes timeZone and both dates to fit the delegate in
        /// DashboardItemRule, even though this one ignores startDate and endDate.
        /// </summary>
        private static DataSet GetAuthentications(Connection conn, int partnerId, string timeZone, DateTime? startDate, DateTime? endDate)
        {
            // @p1 this week's start, @p2 last week's, @p3 this month's
            DateTime weekStart = WeekStart(timeZone);
            // The lower bound LEAST(@p2, @p3) keeps only rows that can land in some column. If
            // today is Wednesday the 10th, this week starts on Sunday the 7th, last week on the
            // last day of the previous month, and the month on the 1st, so the scan starts at last
            // week's start. With no matching rows at all, each SUM comes back NULL, not 0.
            return Query(conn,
                "SELECT SUM(CASE WHEN [ResultCode] = 0 AND [Date] >= @p1 THEN 1 ELSE 0 END) AS SuccessfulRequestsThisWeekCount, " +
                "SUM(CASE WHEN [ResultCode] = 0 AND [Date] >= @p2 AND [Date] < @p1 THEN 1 ELSE 0 END) AS SuccessfulRequestsLastWeekCount, " +
                "SUM(CASE WHEN [ResultCode] = 0 AND [Date] >= @p3 THEN 1 ELSE 0 END) AS SuccessfulRequestsThisMonthCount, " +
                "SUM(CASE WHEN [ResultCode] <> 0 AND [Date] >= @p1 THEN 1 ELSE 0 END) AS FailedRequestsThisWeekCount, " +
                "SUM(CASE WHEN [ResultCode] <> 0 AND [Date] >= @p2 AND [Date] < @p1 THEN 1 ELSE 0 END) AS FailedRequestsLastWeekCount, " +
                "SUM(CASE WHEN [ResultCode] <> 0 AND [Date] >= @p3 THEN 1 ELSE 0 END) AS FailedRequestsThisMonthCount " +
                "FROM [PartnerUserAudit] WHERE " + SignInRows + " AND [Date] >= LEAST(@p2, @p3)",
                partnerId, weekStart, weekStart.AddDays(-7), MonthStart(timeZone));
        }

        /// <summary>
        /// Unlike the sign-in widgets, this counts audit rows of every action, split only by
        /// severity and by the same three windows as GetAuthentications.
        /// </summary>
        private static DataSet GetSystemAlerts(Connection conn, int partnerId, string timeZone, DateTime? startDate, DateTime? endDate)
        {
            // action required: AuditSeverity.High, severe: Severe, warning: Warning
            DateTime weekStart = WeekStart(timeZone);
            List<string> columns = new List<string>();
            // Each severity adds three columns named from its key, e.g. SevereThisWeekCount,
            // SevereLastWeekCount and SevereThisMonthCount, for nine columns in all.
            foreach (KeyValuePair<string, AuditSeverity> severity in new Dictionary<string, AuditSeverity>
                { { "ActionRequired", AuditSeverity.ActionRequired }, { "Severe", AuditSeverity.Severe }, { "Warning", AuditSeverity.Warning } })
            {
                // The enum's numeric value is written straight into the SQL text, while the dates
                // stay parameters.
                string severityCondition = "[Severity] = " + (short)severity.Value;
                columns.Add("SUM(CASE WHEN " + severityCondition + " AND [Date] >= @p1 THEN 1 ELSE 0 END) AS " + severity.Key + "ThisWeekCount");
                columns.Add("SUM(CASE WHEN " + severityCondition + " AND [Date] >= @p2 AND [Date] < @p1 THEN 1 ELSE 0 END) AS " + severity.Key + "LastWeekCount");
                columns.Add("SUM(CASE WHEN " + severityCondition + " AND [Date] >= @p3 THEN 1 ELSE 0 END) AS " + severity.Key + "ThisMonthCount");
            }
            return Query(conn,
                "SELECT " + string.Join(", ", columns) + " FROM [PartnerUserAudit] WHERE (@p0 = -1 OR [Partner Id] = @p0) AND [Date] >= LEAST(@p2, @p3)",
                partnerId, weekStart, weekStart.AddDays(-7), MonthStart(timeZone));
        }

        /// <summary>
        /// Counts every device row of the tenant, with no time window. A row whose Status is not 0,
        /// 1, -1 or NULL falls into none of the status columns, and a Device Type outside the
        /// listed numbers falls into none of the kind columns, so the two groups of columns need
        /// not add up to the same total.
        /// </summary>
        private static DataSet GetTokens(Connection conn, int partnerId, string timeZone, DateTime? startDate, DateTime? endDate)
        {
            // status: 0 enabled, 1 disabled, -1 in stock; kinds as TableDevice tells them
            return Query(conn,
                "SELECT SUM(CASE WHEN [Status] = 0 THEN 1 ELSE 0 END) AS EnabledTokenCount, " +
                "SUM(CASE WHEN [Status] = 1 THEN 1 ELSE 0 END) AS DisabledTokenCount, " +
                "SUM(CASE WHEN [Status] = -1 OR [Status] IS NULL THEN 1 ELSE 0 END) AS NewTokenCount, " +
                "SUM(CASE WHEN [Device Type] IN (8, 9) THEN 1 ELSE 0 END) AS MobileTokensCount, " +
                "SUM(CASE WHEN [Device Type] IN (0, 4, 5, 6, 16) THEN 1 ELSE 0 END) AS HardTokensCount, " +
                "SUM(CASE WHEN [Device Type] = 1 THEN 1 ELSE 0 END) AS DesktopTokensCount, " +
                "SUM(CASE WHEN [Device Type] = 12 THEN 1 ELSE 0 END) AS FidoTokenCount " +
                "FROM [Device] WHERE (@p0 = -1 OR [Partner Id] = @p0)",
                partnerId);
        }

        /// <summary>
        /// The added-this-period columns go by Created Date alone, so a user created and then
        /// disabled in the same week counts in both EnabledPartnerUserCountThisWeek and
        /// DisabledPartnerUserCountThisWeek.
        /// </summary>
        private static DataSet GetUsers(Connection conn, int partnerId, string timeZone, DateTime? startDate, DateTime? endDate)
        {
            // users enabled and disabled, and those added or disabled this week, last week, this month
            DateTime weekStart = WeekStart(timeZone);
            return Query(conn,
                "SELECT SUM(CASE WHEN [Disabled Date] IS NULL THEN 1 ELSE 0 END) AS PartnerUserCount, " +
                "SUM(CASE WHEN [Disabled Date] IS NOT NULL THEN 1 ELSE 0 END) AS DisabledPartnerUserCount, " +
                "SUM(CASE WHEN [Created Date] >= @p1 THEN 1 ELSE 0 END) AS EnabledPartnerUserCountThisWeek, " +
                "SUM(CASE WHEN [Created Date] >= @p2 AND [Created Date] < @p1 THEN 1 ELSE 0 END) AS EnabledPartnerUserCountLastWeek, " +
                "SUM(CASE WHEN [Created Date] >= @p3 THEN 1 ELSE 0 END) AS EnabledPartnerUserCountThisMonth, " +
                "SUM(CASE WHEN [Disabled Date] >= @p1 THEN 1 ELSE 0 END) AS DisabledPartnerUserCountThisWeek, " +
                "SUM(CASE WHEN [Disabled Date] >= @p2 AND [Disabled Date] < @p1 THEN 1 ELSE 0 END) AS DisabledPartnerUserCountLastWeek, " +
                "SUM(CASE WHEN [Disabled Date] >= @p3 THEN 1 ELSE 0 END) AS DisabledPartnerUserCountThisMonth " +
                "FROM [PartnerUser] WHERE (@p0 = -1 OR [Partner Id] = @p0)",
                partnerId, weekStart, weekStart.AddDays(-7), MonthStart(timeZone));
        }

        private static DataSet GetAuthenticationsByDay(Connection conn, int partnerId, string timeZone, DateTime? startDate, DateTime? endDate)
        {
            // Period is a 'yyyy-MM-dd' text; being year-first and zero-padded, it sorts by time
            // under ORDER BY Period.
            return GetAuthenticationsByPeriod(conn, partnerId, startDate, endDate, "DATE_FORMAT([Date], '%Y-%m-%d')");
        }

        /// <summary>
        /// DAYOFWEEK runs from 1 for Sunday to 7 for Saturday, so subtracting DAYOFWEEK - 1 days
        /// moves a Wednesday (4) back three days to its Sunday. The cut falls at the stored date's
        /// midnight, because timeZone is not used here.
        /// </summary>
        private static DataSet GetAuthenticationsByWeek(Connection conn, int partnerId, string timeZone, DateTime? startDate, DateTime? endDate)
        {
            // a week is named by its Sunday
            return GetAuthenticationsByPeriod(conn, partnerId, startDate, endDate, "DATE_FORMAT(DATE_SUB([Date], INTERVAL DAYOFWEEK([Date]) - 1 DAY), '%Y-%m-%d')");
        }

        private static DataSet GetAuthenticationsByMonth(Connection conn, int partnerId, string timeZone, DateTime? startDate, DateTime? endDate)
        {
            // Months are 'yyyy-MM' texts, so they also sort in time order.
            return GetAuthenticationsByPeriod(conn, partnerId, startDate, endDate, "DATE_FORMAT([Date], '%Y-%m')");
        }

        /// <summary>Successful and failed sign-ins a period (Period, SuccessfulCount, FailedCount) between the dates (default: the last 90 days).</summary>
        private static DataSet GetAuthenticationsByPeriod(Connection conn, int partnerId, DateTime? startDate, DateTime? endDate, string period)
        {
            // period is pasted into both SELECT and GROUP BY, so it must be one of the SQL
            // expressions the three callers above pass. BETWEEN includes both ends, so an endDate
            // at midnight leaves out the rest of that day. A period with no sign-ins produces no
            // row rather than a row of zeros.
            return Query(conn,
                "SELECT " + period + " AS Period, SUM(CASE WHEN [ResultCode] = 0 THEN 1 ELSE 0 END) AS SuccessfulCount, " +
                "SUM(CASE WHEN [ResultCode] <> 0 THEN 1 ELSE 0 END) AS FailedCount " +
                "FROM [PartnerUserAudit] WHERE " + SignInRows + " AND [Date] BETWEEN @p1 AND @p2 GROUP BY " + period + " ORDER BY Period",
                partnerId, startDate ?? DateTime.Now.AddDays(-90), endDate ?? DateTime.Now);
        }

        /// <summary>
        /// Successful and failed sign-ins an API key and client address between the dates; the key
        /// and address the widget filters by are in Session FilterApiKeyName / FilterIpAddress.
        /// </summary>
        private static DataSet GetAuthenticationsByApiKeyAndIp(Connection conn, int partnerId, string timeZone, DateTime? startDate, DateTime? endDate)
        {
            // HttpContext.Current is null outside a web request, and then both filters stay empty.
            HttpContext context = HttpContext.Current;
            string apiKeyName = context == null || context.Session == null ? null : context.Session["FilterApiKeyName"] as string;
            string ipAddress = context == null || context.Session == null ? null : context.Session["FilterIpAddress"] as string;
            // An empty key or address turns its filter off through the @p3 = '' and @p4 = ''
            // tests. Rows without a key name group under '', and the address is the IPv4 value
            // when present, else IPv6.
            return Query(conn,
                "SELECT COALESCE([ApiKeyName], '') AS ApiKeyName, COALESCE([IPv4], [IPv6], '') AS IpAddress, " +
                "SUM(CASE WHEN [ResultCode] = 0 THEN 1 ELSE 0 END) AS SuccessfulCount, SUM(CASE WHEN [ResultCode] <> 0 THEN 1 ELSE 0 END) AS FailedCount " +
                "FROM [PartnerUserAudit] WHERE " + SignInRows + " AND [Date] BETWEEN @p1 AND @p2 " +
                "AND (@p3 = '' OR [ApiKeyName] = @p3) AND (@p4 = '' OR [IPv4] = @p4 OR [IPv6] = @p4) " +
                "GROUP BY COALESCE([ApiKeyName], ''), COALESCE([IPv4], [IPv6], '') ORDER BY 1, 2",
                partnerId, startDate ?? DateTime.Now.AddDays(-90), endDate ?? DateTime.Now, apiKeyName ?? string.Empty, ipAddress ?? string.Empty);
        }

        /// <summary>The rows of a statement as a data set of one table.</summary>
        private static DataSet Query(Connection conn, string sql, params object[] args)
        {
            DataSet dataSet = new DataSet();
            // conn.Select returns one DataTable, which becomes the set's only table.
            dataSet.Tables.Add(conn.Select(sql, args));
            return dataSet;
        }

        /// <summary>Midnight of the Sunday that starts the admin's week, in server time.</summary>
        private static DateTime WeekStart(string timeZone)
        {
            DateTime today = DateTime.Now.ConvertServerTimeToLocalTime(timeZone).Date;
            // DayOfWeek counts Sunday as 0, so a Thursday (4) steps back four days and a Sunday
            // stays put.
            return today.AddDays(-(int)today.DayOfWeek).ConvertLocalTimeToServerTime(timeZone);
        }

        /// <summary>Midnight of the first day of the admin's month, in server time.</summary>
        private static DateTime MonthStart(string timeZone)
        {
            DateTime today = DateTime.Now.ConvertServerTimeToLocalTime(timeZone).Date;
            // A local date of the 10th becomes the 1st of the same month at midnight before it is
            // converted back.
            return new DateTime(today.Year, today.Month, 1).ConvertLocalTimeToServerTime(timeZone);
        }
    }
}

using System;
using System.Data;
using System.Globalization;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Extensions;

namespace SyleLioClassLib.Models.DashboardItem
{
    /// <summary>Audit items that need action, severe and warning items this week, last week and this month.</summary>
    public class SystemAlertsChartItem : DashboardChartItem
    {
        /// <summary>timeZone: the admin's, as the page hands it in; the data set's periods already are the admin's weeks and month.</summary>
        public SystemAlertsChartItem(DataSet dataSet, string timeZone)
        {
            DataRow row = FirstRow(dataSet);
            AddHeader("Period", "Action required", "Severe", "Warning");
            if (row == null)
            {
                return;
            }
            AddRow("This week", row["ActionRequiredThisWeekCount"], row["SevereThisWeekCount"], row["WarningThisWeekCount"]);
            AddRow("Last week", row["ActionRequiredLastWeekCount"], row["SevereLastWeekCount"], row["WarningLastWeekCount"]);
            AddRow("This month", row["ActionRequiredThisMonthCount"], row["SevereThisMonthCount"], row["WarningThisMonthCount"]);
        }

        /// <summary>The audit trail's address with its severity and date filters; empty when there is nothing to see (count 0).</summary>
        public static string AuditUrl(object count, AuditSeverity severity, DateTime start, DateTime end)
        {
            if (count.ToInt32() == 0)
            {
                return string.Empty;
            }
            return string.Format(CultureInfo.InvariantCulture, "audit.aspx?Severity={0}&Start={1:yyyy-MM-dd}&End={2:yyyy-MM-dd}%2023:59:59",
                (short)severity, start, end);
        }
    }
}

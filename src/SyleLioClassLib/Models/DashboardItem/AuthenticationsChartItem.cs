/*
 * Reads one summary row and lays out its sign-in counts as three period rows after the header,
 * each giving successful then failed counts.
 */
using System.Data;

namespace SyleLioClassLib.Models.DashboardItem
{
    /// <summary>Successful and failed sign-ins this week, last week and this month.</summary>
    public class AuthenticationsChartItem : DashboardChartItem
    {
        public AuthenticationsChartItem(DataSet dataSet)
        {
            DataRow row = FirstRow(dataSet);
            AddHeader("Period", "Successful", "Failed");
            // With no row only the header stays, so HasData is false; a DBNull count in a row
            // becomes 0 through AddRow.
            if (row == null)
            {
                return;
            }
            AddRow("This week", row["SuccessfulRequestsThisWeekCount"], row["FailedRequestsThisWeekCount"]);
            AddRow("Last week", row["SuccessfulRequestsLastWeekCount"], row["FailedRequestsLastWeekCount"]);
            AddRow("This month", row["SuccessfulRequestsThisMonthCount"], row["FailedRequestsThisMonthCount"]);
        }
    }
}

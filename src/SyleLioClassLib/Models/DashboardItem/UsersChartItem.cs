/*
 * Reads one summary row into a header and three period rows, each holding that period's new and
 * disabled user counts.
 */
using System.Data;

namespace SyleLioClassLib.Models.DashboardItem
{
    /// <summary>New and disabled users this week, last week and this month.</summary>
    public class UsersChartItem : DashboardChartItem
    {
        public UsersChartItem(DataSet dataSet)
        {
            DataRow row = FirstRow(dataSet);
            AddHeader("Period", "New", "Disabled");
            // With an empty data set only the header row remains.
            if (row == null)
            {
                return;
            }
            // The New column is filled from each period's EnabledPartnerUserCount field.
            AddRow("This week", row["EnabledPartnerUserCountThisWeek"], row["DisabledPartnerUserCountThisWeek"]);
            AddRow("Last week", row["EnabledPartnerUserCountLastWeek"], row["DisabledPartnerUserCountLastWeek"]);
            AddRow("This month", row["EnabledPartnerUserCountThisMonth"], row["DisabledPartnerUserCountThisMonth"]);
        }
    }
}

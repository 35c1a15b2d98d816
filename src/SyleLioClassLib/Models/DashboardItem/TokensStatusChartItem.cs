/*
 * Reads one summary row into a header and three rows, for enabled, disabled and new, each with one
 * token count.
 */
using System.Data;

namespace SyleLioClassLib.Models.DashboardItem
{
    /// <summary>Tokens by status: enabled, disabled, new (in stock).</summary>
    public class TokensStatusChartItem : DashboardChartItem
    {
        public TokensStatusChartItem(DataSet dataSet)
        {
            DataRow row = FirstRow(dataSet);
            AddHeader("Status", "Tokens");
            if (row == null)
            {
                return;
            }
            // AddRow turns a DBNull count into 0.
            AddRow("Enabled", row["EnabledTokenCount"]);
            AddRow("Disabled", row["DisabledTokenCount"]);
            AddRow("New", row["NewTokenCount"]);
        }
    }
}

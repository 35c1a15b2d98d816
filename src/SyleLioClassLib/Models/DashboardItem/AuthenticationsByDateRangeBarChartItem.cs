using System.Data;

namespace SyleLioClassLib.Models.DashboardItem
{
    /// <summary>Successful and failed sign-ins a period (a row of the data set each: Period, SuccessfulCount, FailedCount).</summary>
    public abstract class AuthenticationsByDateRangeBarChartItem : DashboardChartItem
    {
        protected AuthenticationsByDateRangeBarChartItem(DataSet dataSet, string periodName)
        {
            AddHeader(periodName, "Successful", "Failed");
            if (dataSet == null || dataSet.Tables.Count == 0)
            {
                return;
            }
            foreach (DataRow row in dataSet.Tables[0].Rows)
            {
                AddRow(row["Period"].ToString(), row["SuccessfulCount"], row["FailedCount"]);
            }
        }
    }
}

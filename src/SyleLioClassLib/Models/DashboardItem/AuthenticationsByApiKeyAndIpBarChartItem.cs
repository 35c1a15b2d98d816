using System.Data;

namespace SyleLioClassLib.Models.DashboardItem
{
    /// <summary>Successful and failed sign-ins an API key and client address (rows: ApiKeyName, IpAddress, SuccessfulCount, FailedCount).</summary>
    public class AuthenticationsByApiKeyAndIpBarChartItem : DashboardChartItem
    {
        public AuthenticationsByApiKeyAndIpBarChartItem(DataSet dataSet)
        {
            AddHeader("API key / IP address", "Successful", "Failed");
            if (dataSet == null || dataSet.Tables.Count == 0)
            {
                return;
            }
            foreach (DataRow row in dataSet.Tables[0].Rows)
            {
                AddRow(row["ApiKeyName"] + " / " + row["IpAddress"], row["SuccessfulCount"], row["FailedCount"]);
            }
        }
    }
}

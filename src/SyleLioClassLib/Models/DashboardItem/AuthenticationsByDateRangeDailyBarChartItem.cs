using System.Data;

namespace SyleLioClassLib.Models.DashboardItem
{
    /// <summary>Successful and failed sign-ins a day over the picked range.</summary>
    public class AuthenticationsByDateRangeDailyBarChartItem : AuthenticationsByDateRangeBarChartItem
    {
        public AuthenticationsByDateRangeDailyBarChartItem(DataSet dataSet) : base(dataSet, "Day")
        {
        }
    }
}

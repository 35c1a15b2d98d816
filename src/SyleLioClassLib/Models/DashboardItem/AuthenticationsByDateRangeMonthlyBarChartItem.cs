using System.Data;

namespace SyleLioClassLib.Models.DashboardItem
{
    /// <summary>Successful and failed sign-ins a month over the picked range.</summary>
    public class AuthenticationsByDateRangeMonthlyBarChartItem : AuthenticationsByDateRangeBarChartItem
    {
        public AuthenticationsByDateRangeMonthlyBarChartItem(DataSet dataSet) : base(dataSet, "Month")
        {
        }
    }
}

using System.Data;

namespace SyleLioClassLib.Models.DashboardItem
{
    /// <summary>Successful and failed sign-ins a week over the picked range.</summary>
    public class AuthenticationsByDateRangeWeeklyBarChartItem : AuthenticationsByDateRangeBarChartItem
    {
        public AuthenticationsByDateRangeWeeklyBarChartItem(DataSet dataSet) : base(dataSet, "Week")
        {
        }
    }
}

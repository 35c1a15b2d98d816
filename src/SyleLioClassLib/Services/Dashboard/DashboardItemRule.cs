using System;
using System.Data;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;

namespace SyleLioClassLib.Services.Dashboard
{
    /// <summary>How one dashboard widget's data set is read from MfaDb.</summary>
    public class DashboardItemRule
    {
        private readonly DashboardItem _dashboardItem;
        private readonly Func<Connection, int, string, DateTime?, DateTime?, DataSet> _query;

        public DashboardItemRule(DashboardItem dashboardItem, Func<Connection, int, string, DateTime?, DateTime?, DataSet> query)
        {
            _dashboardItem = dashboardItem;
            _query = query;
        }

        public bool Applies(DashboardItem dashboardItem)
        {
            return dashboardItem == _dashboardItem;
        }

        /// <summary>The widget's figures for a tenant (-1: every tenant), in the admin's time zone, over a date range where the widget takes one.</summary>
        public DataSet GetDataSet(int partnerId, string timeZone, DateTime? startDate, DateTime? endDate)
        {
            Connection conn = new Connection();
            try
            {
                if (!conn.Connect(false))
                {
                    throw new InvalidOperationException(conn.GetLastError());
                }
                conn.OpenConnection();
                return _query(conn, partnerId, timeZone, startDate, endDate);
            }
            finally
            {
                conn.CloseConnection();
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SyleLioClassLib.AuthServerAPI.Database.Tables;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Models.DashboardItem;

namespace SyleLioClassLib.AuthServerAPI.Database.Interfaces.PartnerUser
{
    /// <summary>
    /// The start page widgets an admin chose ([PartnerUserDashboard]); each call opens its own
    /// connection. A widget chosen without a chart type shows as a grid.
    /// </summary>
    public class InterfacePartnerUserDashboard
    {
        /// <summary>The widgets the admin chose, in widget order.</summary>
        public IEnumerable<TablePartnerUserDashboard> GetAll(int partnerUserId)
        {
            return Run(conn =>
            {
                DataTable rows = conn.Select("SELECT [Id], [PartnerUserId], [DashboardItemId], [DashboardChartTypeId] FROM [PartnerUserDashboard] WHERE [PartnerUserId]=@p0 ORDER BY [DashboardItemId]", partnerUserId);
                return RowMapper.All<TablePartnerUserDashboard>(rows);
            });
        }

        /// <summary>The widgets roles without a saved choice see: sign-ins, system alerts, tokens and users, as grids.</summary>
        public IEnumerable<TablePartnerUserDashboard> GetLegacyItems()
        {
            return new[] { DashboardItem.Authentications, DashboardItem.SystemAlerts, DashboardItem.Tokens, DashboardItem.Users }
                .Select(item => new TablePartnerUserDashboard { DashboardItemId = item.Id, DashboardChartTypeId = DashboardChartType.Grid.Id })
                .ToList();
        }

        /// <summary>Every widget with Id, Include (chosen by the admin), Name and Description, for the choice grid.</summary>
        public DataTable BuildDashboardItemGrid(int partnerUserId)
        {
            return Run(conn =>
            {
                DataTable rows = conn.Select(
                    "SELECT d.[Id], d.[Name], d.[Description], CASE WHEN u.[Id] IS NULL THEN 0 ELSE 1 END AS Include " +
                    "FROM [DashboardItem] d LEFT JOIN [PartnerUserDashboard] u ON u.[DashboardItemId]=d.[Id] AND u.[PartnerUserId]=@p0 ORDER BY d.[Id]",
                    partnerUserId);
                return rows;
            });
        }

        /// <summary>Keeps exactly these widgets for the admin: others go, new ones show as grids, kept ones keep their chart type.</summary>
        public void Update(int partnerUserId, int[] dashboardItemIds)
        {
            Run(conn =>
            {
                // the widgets not chosen any more go
                List<int> kept = GetAll(partnerUserId).Select(item => item.DashboardItemId).ToList();
                foreach (int removed in kept.Except(dashboardItemIds))
                {
                    conn.Execute("DELETE FROM [PartnerUserDashboard] WHERE [PartnerUserId]=@p0 AND [DashboardItemId]=@p1", partnerUserId, removed);
                }
                // the new ones come as grids
                foreach (int added in dashboardItemIds.Distinct().Except(kept))
                {
                    conn.Execute("INSERT INTO [PartnerUserDashboard] ([PartnerUserId], [DashboardItemId], [DashboardChartTypeId]) VALUES (@p0, @p1, @p2)",
                        partnerUserId, added, DashboardChartType.Grid.Id);
                }
                return true;
            });
        }

        /// <summary>Saves the chart type of each of the admin's widgets (widget id to chart type id).</summary>
        public void Update(int partnerUserId, Dictionary<int, int> dashboardItemChartTypeIds)
        {
            Run(conn =>
            {
                foreach (KeyValuePair<int, int> item in dashboardItemChartTypeIds)
                {
                    conn.Execute("UPDATE [PartnerUserDashboard] SET [DashboardChartTypeId]=@p0 WHERE [PartnerUserId]=@p1 AND [DashboardItemId]=@p2",
                        item.Value, partnerUserId, item.Key);
                }
                return true;
            });
        }

        /// <summary>Runs the work on a connection of its own.</summary>
        private static T Run<T>(Func<Connection, T> work)
        {
            Connection conn = new Connection();
            try
            {
                if (!conn.Connect(false))
                {
                    throw new InvalidOperationException(conn.GetLastError());
                }
                conn.OpenConnection();
                return work(conn);
            }
            finally
            {
                conn.CloseConnection();
            }
        }
    }
}

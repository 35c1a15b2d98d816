/*
 * Names the fixed start-page widgets by the Id of their reference row; Find turns a stored Id back
 * into its widget, or null when none has that Id.
 */
using System.Linq;

namespace SyleLioClassLib.Constants
{
    /// <summary>A widget of the portal's start page ([DashboardItem] reference rows; the Id is the row's).</summary>
    public sealed class DashboardItem
    {
        public static readonly DashboardItem Authentications = new DashboardItem(1, "Authentications");
        public static readonly DashboardItem SystemAlerts = new DashboardItem(2, "SystemAlerts");
        public static readonly DashboardItem Tokens = new DashboardItem(3, "Tokens");
        public static readonly DashboardItem Users = new DashboardItem(4, "Users");
        public static readonly DashboardItem AuthenticationsByDateRangeDaily = new DashboardItem(5, "AuthenticationsByDateRangeDaily");
        public static readonly DashboardItem AuthenticationsByDateRangeWeekly = new DashboardItem(6, "AuthenticationsByDateRangeWeekly");
        public static readonly DashboardItem AuthenticationsByDateRangeMonthly = new DashboardItem(7, "AuthenticationsByDateRangeMonthly");
        public static readonly DashboardItem AuthenticationsByApiKeyAndIp = new DashboardItem(8, "AuthenticationsByApiKeyAndIp");

        /// <summary>
        /// Listed by hand, because unlike the sibling types the constructor does not register the
        /// instance: a new widget field must also be added here, or Find won't see it. The array
        /// must stay below the fields, since static initializers run in text order; moved above
        /// them, it would hold nulls and Find would throw on item.Id.
        /// </summary>
        private static readonly DashboardItem[] All =
        {
            Authentications, SystemAlerts, Tokens, Users, AuthenticationsByDateRangeDaily, AuthenticationsByDateRangeWeekly,
            AuthenticationsByDateRangeMonthly, AuthenticationsByApiKeyAndIp
        };

        private DashboardItem(int id, string name)
        {
            Id = id;
            Name = name;
        }

        public int Id { get; }

        public string Name { get; }

        /// <summary>The item with this id; null when there is none.</summary>
        public static DashboardItem Find(int id)
        {
            // Find(5) gives AuthenticationsByDateRangeDaily, while Find(9) or Find(0) matches
            // nothing and returns null.
            return All.FirstOrDefault(item => item.Id == id);
        }
    }
}

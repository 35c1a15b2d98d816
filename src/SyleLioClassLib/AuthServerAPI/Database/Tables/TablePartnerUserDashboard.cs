namespace SyleLioClassLib.AuthServerAPI.Database.Tables
{
    /// <summary>A row of [PartnerUserDashboard]: a widget an admin shows on the start page, and how.</summary>
    public class TablePartnerUserDashboard
    {
        public int Id { get; set; }

        public int PartnerUserId { get; set; }

        /// <summary>The widget (Constants.DashboardItem.Id).</summary>
        public int DashboardItemId { get; set; }

        /// <summary>How it shows (Models.DashboardItem.DashboardChartType.Id); null: not chosen.</summary>
        public int? DashboardChartTypeId { get; set; }
    }
}

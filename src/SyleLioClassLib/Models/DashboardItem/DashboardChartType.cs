using System.Linq;

namespace SyleLioClassLib.Models.DashboardItem
{
    /// <summary>How a widget shows its figures ([DashboardChartType] reference rows; the Name is what the page's chart script draws).</summary>
    public sealed class DashboardChartType
    {
        public static readonly DashboardChartType Grid = new DashboardChartType(1, "Grid");
        public static readonly DashboardChartType Bar = new DashboardChartType(2, "Bar");
        public static readonly DashboardChartType Pie = new DashboardChartType(3, "Pie");
        public static readonly DashboardChartType BarPie = new DashboardChartType(4, "BarPie");
        public static readonly DashboardChartType StackedColumn = new DashboardChartType(5, "StackedColumn");

        private static readonly DashboardChartType[] All = { Grid, Bar, Pie, BarPie, StackedColumn };

        private DashboardChartType(int id, string name)
        {
            Id = id;
            Name = name;
        }

        public int Id { get; }

        public string Name { get; }

        /// <summary>The chart type with this id; null when there is none.</summary>
        public static DashboardChartType Find(int id)
        {
            return All.FirstOrDefault(chartType => chartType.Id == id);
        }
    }
}

using System.Collections.Generic;

namespace SyleLioClassLib.Models.DashboardItem
{
    /// <summary>What a widget hands its page's chart script (as JSON in a hidden field): the chart type, the element to draw in and the rows.</summary>
    public class DashboardItemViewModel
    {
        public string ChartType { get; set; }

        public string ContainerName { get; set; }

        /// <summary>A header row of labels, then one row a bar or slice: its label and its values.</summary>
        public List<List<object>> Data { get; set; }
    }
}

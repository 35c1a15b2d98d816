// Stand-in for EO.Web.GridColumn (see Grid.cs): a column of a Grid, declared in the markup or
// added by code; its cell shows the DataField value, HTML-encoded, or put into DataFormat as {0}.
using System;
using System.Web;

namespace EO.Web
{
    public class GridColumn
    {
        public GridColumn()
        {
            Visible = true;
        }

        public string DataField { get; set; }

        public string HeaderText { get; set; }

        public string DataFormat { get; set; }

        public int Width { get; set; }

        /// <summary>A hidden column keeps its values (GridItem.Cells) but is not rendered.</summary>
        public bool Visible { get; set; }

        /// <summary>The HTML of a cell of this column for a bound value.</summary>
        public virtual string FormatCell(object value)
        {
            if (string.IsNullOrEmpty(DataFormat))
            {
                return HttpUtility.HtmlEncode(Convert.ToString(value));
            }
            return string.Format(DataFormat, value);
        }
    }
}

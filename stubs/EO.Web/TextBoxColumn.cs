// Stand-in for EO.Web.TextBoxColumn (see Grid.cs): an editing column of text values; the grid
// renders each cell as a text box and hands the texts a postback carries to the page as the
// cells' values.
namespace EO.Web
{
    public class TextBoxColumn : GridColumn
    {
        /// <summary>The kind of value the column holds.</summary>
        public GridColumnDataType DataType { get; set; }
    }
}

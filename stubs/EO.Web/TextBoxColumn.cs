// Stand-in for EO.Web.TextBoxColumn (see Grid.cs): a column of text values; here it shows its
// DataField value as text, as a plain GridColumn does.
namespace EO.Web
{
    public class TextBoxColumn : GridColumn
    {
        /// <summary>The kind of value the column holds.</summary>
        public GridColumnDataType DataType { get; set; }
    }
}

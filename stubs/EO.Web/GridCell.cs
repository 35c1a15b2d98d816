// Stand-in for EO.Web.GridCell (see Grid.cs): one cell of a grid row, with its raw bound value.
namespace EO.Web
{
    public class GridCell
    {
        public GridCell(object value)
        {
            Value = value;
        }

        public object Value { get; }
    }
}

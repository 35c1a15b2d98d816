// Stand-in for EO.Web.GridItem (see Grid.cs): one row of a grid, with its key (the KeyField value)
// and its cells in column order.
namespace EO.Web
{
    public class GridItem
    {
        public GridItem(int index, object key, object[] values, bool isChecked)
        {
            // Each raw value becomes a cell.
            Index = index;
            Key = key;
            Checked = isChecked;
            Cells = new GridCell[values.Length];
            for (int columnIndex = 0; columnIndex < values.Length; columnIndex++)
            {
                Cells[columnIndex] = new GridCell(values[columnIndex]);
            }
        }

        public int Index { get; }

        public object Key { get; }

        public bool Checked { get; }

        public GridCell[] Cells { get; }
    }
}

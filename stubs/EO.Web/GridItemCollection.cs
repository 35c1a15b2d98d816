// Stand-in for EO.Web.GridItemCollection (see Grid.cs): the rows of a grid, in order.
using System.Collections;
using System.Collections.Generic;

namespace EO.Web
{
    public class GridItemCollection : IEnumerable
    {
        private readonly List<GridItem> _items;

        public GridItemCollection(List<GridItem> items)
        {
            _items = items;
        }

        public int Count
        {
            get
            {
                return _items.Count;
            }
        }

        public GridItem this[int index]
        {
            get
            {
                return _items[index];
            }
        }

        public IEnumerator GetEnumerator()
        {
            return _items.GetEnumerator();
        }
    }
}

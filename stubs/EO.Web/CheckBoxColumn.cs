// Stand-in for EO.Web.CheckBoxColumn (see Grid.cs): a column of check boxes, one a row; the grid
// renders them and reads the ticked ones back as its CheckedItems. A DataField, when set, gives
// each row's first state.
using System;

namespace EO.Web
{
    public class CheckBoxColumn : GridColumn
    {
        /// <summary>Whether a bound value means "ticked" (true, 1, "true", "1", "yes").</summary>
        public static bool IsTrue(object value)
        {
            if (value == null)
            {
                return false;
            }
            if (value is bool)
            {
                return (bool)value;
            }
            string text = Convert.ToString(value).Trim();
            return text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase) || text.Equals("yes", StringComparison.OrdinalIgnoreCase);
        }
    }
}

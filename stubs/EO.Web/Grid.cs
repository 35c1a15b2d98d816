// Stand-in for EO.Web.Grid (Essential Objects' data grid), which can't be had here: a plain HTML
// table of the bound items, one column per GridColumn; the rows it rendered at DataBind are kept
// in view state so a postback that does not bind again shows them as before.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace EO.Web
{
    [ParseChildren(true), PersistChildren(false)]
    public class Grid : WebControl
    {
        private readonly List<GridColumn> _columns = new List<GridColumn>();

        public Grid() : base(HtmlTextWriterTag.Table)
        {
        }

        [PersistenceMode(PersistenceMode.InnerProperty)]
        public List<GridColumn> Columns => _columns;

        public object DataSource { get; set; }

        public int ItemHeight
        {
            get => (int)(ViewState["ItemHeight"] ?? 0);
            set => ViewState["ItemHeight"] = value;
        }

        /// <summary>Renders each item of DataSource into cells (a column's DataFormat takes the DataField value as {0}).</summary>
        public override void DataBind()
        {
            OnDataBinding(EventArgs.Empty);
            var rows = new List<string[]>();
            if (DataSource is IEnumerable items)
            {
                foreach (var item in items)
                {
                    var cells = new string[_columns.Count];
                    for (var i = 0; i < cells.Length; i++)
                    {
                        var column = _columns[i];
                        var value = string.IsNullOrEmpty(column.DataField) ? null : DataBinder.Eval(item, column.DataField);
                        cells[i] = string.IsNullOrEmpty(column.DataFormat)
                            ? HttpUtility.HtmlEncode(Convert.ToString(value))
                            : string.Format(column.DataFormat, value);
                    }
                    rows.Add(cells);
                }
            }
            ViewState["Rows"] = rows.ToArray();
            ViewState["Headers"] = _columns.ConvertAll(c => c.HeaderText).ToArray();
        }

        protected override void RenderContents(HtmlTextWriter writer)
        {
            var headers = (string[])ViewState["Headers"] ?? _columns.ConvertAll(c => c.HeaderText).ToArray();
            writer.RenderBeginTag(HtmlTextWriterTag.Tr);
            for (var i = 0; i < headers.Length; i++)
            {
                if (i < _columns.Count && _columns[i].Width > 0)
                    writer.AddStyleAttribute(HtmlTextWriterStyle.Width, _columns[i].Width + "px");
                writer.RenderBeginTag(HtmlTextWriterTag.Th);
                writer.WriteEncodedText(headers[i] ?? string.Empty);
                writer.RenderEndTag();
            }
            writer.RenderEndTag();
            foreach (var row in (string[][])ViewState["Rows"] ?? new string[0][])
            {
                if (ItemHeight > 0)
                    writer.AddStyleAttribute(HtmlTextWriterStyle.Height, ItemHeight + "px");
                writer.RenderBeginTag(HtmlTextWriterTag.Tr);
                foreach (var cell in row)
                {
                    writer.RenderBeginTag(HtmlTextWriterTag.Td);
                    writer.Write(cell);
                    writer.RenderEndTag();
                }
                writer.RenderEndTag();
            }
        }
    }

    /// <summary>A column of a Grid, declared in the markup.</summary>
    public class GridColumn
    {
        public string DataField { get; set; }
        public string HeaderText { get; set; }
        public string DataFormat { get; set; }
        public int Width { get; set; }
    }
}

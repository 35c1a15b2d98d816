// Stand-in for EO.Web.Grid (Essential Objects' data grid), which can't be had here: a plain HTML
// table of the bound items, one column per visible GridColumn. What DataBind made of the items
// (each row's key, raw cell values, cell HTML and check box state) is kept in view state, so a
// postback that does not bind again shows the same rows and hands them to the page as Items and
// CheckedItems; so are the columns' headers and formats, which stand until the page sets them
// again. A CheckBoxColumn renders one check box a row (name UniqueID$check, value the row index);
// a postback carries the ticked ones, as a browser posts them. A TextBoxColumn renders a text box
// a row (name UniqueID$cellROW_COLUMN); a postback's texts are the cells' values.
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

        /// <summary>The ticked rows of this request, read once from the posted form.</summary>
        private bool[] _checkedRows;

        /// <summary>The rows were bound in this request: the posted texts are no longer theirs.</summary>
        private bool _boundThisRequest;

        public Grid() : base(HtmlTextWriterTag.Table)
        {
        }

        [PersistenceMode(PersistenceMode.InnerProperty)]
        public List<GridColumn> Columns
        {
            get
            {
                return _columns;
            }
        }

        public object DataSource { get; set; }

        /// <summary>The field of a bound item that is each row's Key.</summary>
        public string KeyField
        {
            get
            {
                return (string)ViewState["KeyField"];
            }
            set
            {
                ViewState["KeyField"] = value;
            }
        }

        public int ItemHeight
        {
            get
            {
                return (int)(ViewState["ItemHeight"] ?? 0);
            }
            set
            {
                ViewState["ItemHeight"] = value;
            }
        }

        /// <summary>Rows a page (0: all rows form one page).</summary>
        public int PageSize
        {
            get
            {
                return (int)(ViewState["PageSize"] ?? 0);
            }
            set
            {
                ViewState["PageSize"] = value;
            }
        }

        /// <summary>The page the grid shows, kept across postbacks.</summary>
        public int CurrentPage
        {
            get
            {
                return (int)(ViewState["CurrentPage"] ?? 0);
            }
            set
            {
                ViewState["CurrentPage"] = value;
            }
        }

        /// <summary>Number of pages of the bound rows.</summary>
        public int PageCount
        {
            get
            {
                int rowCount = RowKeys.Length;
                if (PageSize <= 0 || rowCount == 0)
                {
                    return 1;
                }
                return (rowCount + PageSize - 1) / PageSize;
            }
        }

        /// <summary>Every bound row, in order.</summary>
        public GridItemCollection Items
        {
            get
            {
                List<GridItem> items = new List<GridItem>();
                for (int rowIndex = 0; rowIndex < RowKeys.Length; rowIndex++)
                {
                    items.Add(CreateItem(rowIndex));
                }
                return new GridItemCollection(items);
            }
        }

        /// <summary>The rows whose check box is ticked.</summary>
        public GridItem[] CheckedItems
        {
            get
            {
                List<GridItem> items = new List<GridItem>();
                bool[] checkedRows = CheckedRows;
                for (int rowIndex = 0; rowIndex < checkedRows.Length; rowIndex++)
                {
                    if (checkedRows[rowIndex])
                    {
                        items.Add(CreateItem(rowIndex));
                    }
                }
                return items.ToArray();
            }
        }

        private object[] RowKeys
        {
            get
            {
                return (object[])ViewState["Keys"] ?? new object[0];
            }
        }

        private object[][] RowValues
        {
            get
            {
                return (object[][])ViewState["Values"] ?? new object[0][];
            }
        }

        private string[][] RowCells
        {
            get
            {
                return (string[][])ViewState["Rows"] ?? new string[0][];
            }
        }

        /// <summary>
        /// The check box state of each row: as posted when the grid's rows were in the posted
        /// form, else as bound.
        /// </summary>
        private bool[] CheckedRows
        {
            get
            {
                if (_checkedRows != null)
                {
                    return _checkedRows;
                }
                bool[] checkedRows = (bool[])ViewState["Checked"] ?? new bool[RowKeys.Length];
                HttpRequest request = Context == null ? null : Context.Request;
                if (Page != null && Page.IsPostBack && request != null && request.Form[UniqueID + "$rows"] != null)
                {
                    // The browser posts only the ticked boxes, each with its row index.
                    checkedRows = new bool[RowKeys.Length];
                    foreach (string posted in request.Form.GetValues(UniqueID + "$check") ?? new string[0])
                    {
                        int rowIndex;
                        if (int.TryParse(posted, out rowIndex) && rowIndex >= 0 && rowIndex < checkedRows.Length)
                        {
                            checkedRows[rowIndex] = true;
                        }
                    }
                }
                _checkedRows = checkedRows;
                return _checkedRows;
            }
        }

        /// <summary>
        /// Renders each item of DataSource into cells (a column's DataFormat takes the DataField
        /// value as {0}) and keeps its key, raw values and check box state.
        /// </summary>
        public override void DataBind()
        {
            OnDataBinding(EventArgs.Empty);
            _boundThisRequest = true;
            List<object> keys = new List<object>();
            List<object[]> values = new List<object[]>();
            List<string[]> rows = new List<string[]>();
            List<bool> checkedRows = new List<bool>();
            IEnumerable items = DataSource as IEnumerable;
            if (DataSource is System.Data.DataSet)
            {
                // A data set binds its first table, as a data source control would.
                System.Data.DataSet dataSet = (System.Data.DataSet)DataSource;
                items = dataSet.Tables.Count > 0 ? dataSet.Tables[0].DefaultView : null;
            }
            else if (DataSource is IListSource)
            {
                // A data table binds its default view.
                items = ((IListSource)DataSource).GetList();
            }
            if (items != null)
            {
                foreach (object item in items)
                {
                    object[] cellValues = new object[_columns.Count];
                    string[] cells = new string[_columns.Count];
                    bool isChecked = false;
                    for (int columnIndex = 0; columnIndex < cells.Length; columnIndex++)
                    {
                        GridColumn column = _columns[columnIndex];
                        object value = string.IsNullOrEmpty(column.DataField) ? null : DataBinder.Eval(item, column.DataField);
                        if (value == DBNull.Value)
                        {
                            value = null;
                        }
                        if (column is CheckBoxColumn)
                        {
                            // A check box column's field, when it has one, gives the first state.
                            isChecked = CheckBoxColumn.IsTrue(value);
                            value = isChecked;
                        }
                        cellValues[columnIndex] = value;
                        cells[columnIndex] = column.FormatCell(value);
                    }
                    keys.Add(string.IsNullOrEmpty(KeyField) ? null : DataBinder.Eval(item, KeyField));
                    values.Add(cellValues);
                    rows.Add(cells);
                    checkedRows.Add(isChecked);
                }
            }
            ViewState["Keys"] = keys.ToArray();
            ViewState["Values"] = values.ToArray();
            ViewState["Rows"] = rows.ToArray();
            ViewState["Checked"] = checkedRows.ToArray();
            _checkedRows = checkedRows.ToArray();
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            // The ticks of this request are kept for a postback that comes from elsewhere.
            ViewState["Checked"] = CheckedRows;
            // The columns' headers and formats too, as a grid keeps its columns.
            ViewState["Headers"] = _columns.ConvertAll(column => column.HeaderText).ToArray();
            ViewState["Formats"] = _columns.ConvertAll(column => column.DataFormat).ToArray();
        }

        protected override void LoadViewState(object savedState)
        {
            base.LoadViewState(savedState);
            // The headers and formats a page set on an earlier request stand until it sets them again.
            string[] headers = (string[])ViewState["Headers"];
            string[] formats = (string[])ViewState["Formats"];
            for (int columnIndex = 0; headers != null && columnIndex < _columns.Count && columnIndex < headers.Length; columnIndex++)
            {
                _columns[columnIndex].HeaderText = headers[columnIndex];
                _columns[columnIndex].DataFormat = formats[columnIndex];
            }
        }

        protected override void RenderContents(HtmlTextWriter writer)
        {
            // The header row; header texts are HTML (pages put a "tick all" box there).
            writer.RenderBeginTag(HtmlTextWriterTag.Tr);
            foreach (GridColumn column in _columns)
            {
                if (!column.Visible)
                {
                    continue;
                }
                if (column.Width > 0)
                {
                    writer.AddStyleAttribute(HtmlTextWriterStyle.Width, column.Width + "px");
                }
                writer.RenderBeginTag(HtmlTextWriterTag.Th);
                writer.Write(column.HeaderText ?? string.Empty);
                writer.RenderEndTag();
            }
            writer.RenderEndTag();
            // One row a bound item, with a marker field that tells a postback the rows were in the form.
            string[][] rows = RowCells;
            bool[] checkedRows = CheckedRows;
            for (int rowIndex = 0; rowIndex < rows.Length; rowIndex++)
            {
                if (ItemHeight > 0)
                {
                    writer.AddStyleAttribute(HtmlTextWriterStyle.Height, ItemHeight + "px");
                }
                writer.AddAttribute("data-key", Convert.ToString(RowKeys[rowIndex]));
                writer.RenderBeginTag(HtmlTextWriterTag.Tr);
                for (int columnIndex = 0; columnIndex < rows[rowIndex].Length; columnIndex++)
                {
                    GridColumn column = columnIndex < _columns.Count ? _columns[columnIndex] : null;
                    if (column != null && !column.Visible)
                    {
                        continue;
                    }
                    writer.RenderBeginTag(HtmlTextWriterTag.Td);
                    if (column is TextBoxColumn)
                    {
                        // an editing column: the cell's value in a text box
                        writer.Write("<input type=\"text\" name=\"" + UniqueID + "$cell" + rowIndex + "_" + columnIndex + "\" value=\"" +
                            HttpUtility.HtmlAttributeEncode(Convert.ToString(CreateItem(rowIndex).Cells[columnIndex].Value)) + "\" />");
                    }
                    else if (column is CheckBoxColumn)
                    {
                        writer.Write("<input type=\"checkbox\" class=\"eo-grid-check\" name=\"" + UniqueID + "$check\" value=\"" + rowIndex + "\"" + (checkedRows[rowIndex] ? " checked=\"checked\"" : string.Empty) + " />");
                    }
                    else
                    {
                        writer.Write(rows[rowIndex][columnIndex]);
                    }
                    writer.RenderEndTag();
                }
                writer.RenderEndTag();
            }
            writer.Write("<tr style=\"display:none\"><td><input type=\"hidden\" name=\"" + UniqueID + "$rows\" value=\"" + rows.Length + "\" /></td></tr>");
        }

        /// <summary>The text posted for an editing cell, or null when this request did not post the grid's rows.</summary>
        private string PostedCell(int rowIndex, int columnIndex)
        {
            HttpRequest request = Context == null ? null : Context.Request;
            if (_boundThisRequest || Page == null || !Page.IsPostBack || request == null || request.Form[UniqueID + "$rows"] == null)
            {
                return null;
            }
            return request.Form[UniqueID + "$cell" + rowIndex + "_" + columnIndex];
        }

        /// <summary>The row at an index, as the page reads it (key and raw cell values).</summary>
        private GridItem CreateItem(int rowIndex)
        {
            object[] values = (object[])RowValues[rowIndex].Clone();
            for (int columnIndex = 0; columnIndex < values.Length && columnIndex < _columns.Count; columnIndex++)
            {
                if (_columns[columnIndex] is CheckBoxColumn)
                {
                    values[columnIndex] = CheckedRows[rowIndex];
                }
                else if (_columns[columnIndex] is TextBoxColumn)
                {
                    // the text the browser posted for an editing cell
                    string posted = PostedCell(rowIndex, columnIndex);
                    if (posted != null)
                    {
                        values[columnIndex] = posted;
                    }
                }
            }
            return new GridItem(rowIndex, RowKeys[rowIndex], values, CheckedRows[rowIndex]);
        }
    }
}

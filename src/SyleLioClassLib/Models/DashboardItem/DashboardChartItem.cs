using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SyleLioClassLib.Extensions;

namespace SyleLioClassLib.Models.DashboardItem
{
    /// <summary>
    /// The rows a widget's chart draws, made from its data set: a header row (the label column's
    /// name and one name a series), then a row a bar or slice. HasData tells whether any value is
    /// above zero.
    /// </summary>
    public abstract class DashboardChartItem
    {
        protected DashboardChartItem()
        {
            FormattedData = new List<List<object>>();
        }

        public List<List<object>> FormattedData { get; }

        public bool HasData
        {
            get
            {
                return FormattedData.Skip(1).SelectMany(row => row.Skip(1)).Any(value => Convert.ToDouble(value) > 0);
            }
        }

        /// <summary>The header row: the label column, then the series.</summary>
        protected void AddHeader(params string[] names)
        {
            FormattedData.Add(names.Cast<object>().ToList());
        }

        /// <summary>A row: its label and its values.</summary>
        protected void AddRow(string label, params object[] values)
        {
            List<object> row = new List<object> { label };
            row.AddRange(values.Select(value => (object)value.ToInt32()));
            FormattedData.Add(row);
        }

        /// <summary>The first row of the first table (null when there is none).</summary>
        protected static DataRow FirstRow(DataSet dataSet)
        {
            return dataSet == null || dataSet.Tables.Count == 0 || dataSet.Tables[0].Rows.Count == 0 ? null : dataSet.Tables[0].Rows[0];
        }
    }
}

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;

namespace SyleLioClassLib.Database
{
    /// <summary>
    /// Fills a Table* row object from a DataRow: a column matches the property whose name equals
    /// the column name without spaces and underscores, case ignored ([Partner Id] -> PartnerId).
    /// </summary>
    internal static class RowMapper
    {
        /// <summary>The name a column and a property are matched by: no spaces or underscores, lower case.</summary>
        private static string MatchingName(string name)
        {
            return name.Replace(" ", "").Replace("_", "").ToLowerInvariant();
        }

        public static T Map<T>(DataRow row) where T : new()
        {
            // the writable properties by their matching name
            T item = new T();
            Dictionary<string, PropertyInfo> properties = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(property => property.CanWrite).GroupBy(property => MatchingName(property.Name)).ToDictionary(group => group.Key, group => group.First());

            // each column with a value sets its property, converted to the property's type
            foreach (DataColumn column in row.Table.Columns)
            {
                PropertyInfo property;
                if (!properties.TryGetValue(MatchingName(column.ColumnName), out property))
                {
                    continue;
                }

                object value = row[column];
                if (value == DBNull.Value)
                {
                    continue;
                }

                Type target = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                object converted;
                if (target == typeof(string))
                {
                    converted = Convert.ToString(value);
                }
                else if (target.IsEnum)
                {
                    converted = Enum.ToObject(target, value);
                }
                else
                {
                    converted = Convert.ChangeType(value, target);
                }
                property.SetValue(item, converted);
            }
            return item;
        }

        /// <summary>The first row as a T (default when there is none).</summary>
        public static T First<T>(DataTable table) where T : new()
        {
            if (table.Rows.Count == 0)
            {
                return default(T);
            }
            return Map<T>(table.Rows[0]);
        }

        /// <summary>Every row as a T.</summary>
        public static List<T> All<T>(DataTable table) where T : new()
        {
            return table.Rows.Cast<DataRow>().Select(Map<T>).ToList();
        }

        /// <summary>
        /// Inserts item as a row of table: every column of the table a readable property of T
        /// matches, but Id. Returns the new row's Id.
        /// </summary>
        public static int InsertRow<T>(Connection conn, string table, T item)
        {
            // the columns, and a parameter for each
            List<KeyValuePair<string, PropertyInfo>> columns = WritableColumns<T>(conn, table);
            string names = string.Join(",", columns.Select(column => "[" + column.Key + "]"));
            string values = string.Join(",", columns.Select((column, index) => "@p" + index));
            return conn.Insert("INSERT INTO [" + table + "] (" + names + ") VALUES (" + values + ")", ColumnValues(columns, item));
        }

        /// <summary>Saves item over the row of table with its Id (the same columns as InsertRow); the number of rows matched.</summary>
        public static int UpdateRow<T>(Connection conn, string table, T item, int id)
        {
            // each column set from its parameter, the Id last
            List<KeyValuePair<string, PropertyInfo>> columns = WritableColumns<T>(conn, table);
            string assignments = string.Join(",", columns.Select((column, index) => "[" + column.Key + "]=@p" + index));
            List<object> values = ColumnValues(columns, item).ToList();
            values.Add(id);
            return conn.Execute("UPDATE [" + table + "] SET " + assignments + " WHERE [Id]=@p" + columns.Count, values.ToArray());
        }

        /// <summary>The table's columns (read from an empty select) that a readable property of T matches, Id left out.</summary>
        private static List<KeyValuePair<string, PropertyInfo>> WritableColumns<T>(Connection conn, string table)
        {
            // the readable properties by their matching name
            Dictionary<string, PropertyInfo> properties = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(property => property.CanRead).GroupBy(property => MatchingName(property.Name)).ToDictionary(group => group.Key, group => group.First());

            // the table's columns that one matches
            List<KeyValuePair<string, PropertyInfo>> columns = new List<KeyValuePair<string, PropertyInfo>>();
            foreach (DataColumn column in conn.Select("SELECT * FROM [" + table + "] WHERE 1=0").Columns)
            {
                PropertyInfo property;
                if (column.ColumnName != "Id" && properties.TryGetValue(MatchingName(column.ColumnName), out property))
                {
                    columns.Add(new KeyValuePair<string, PropertyInfo>(column.ColumnName, property));
                }
            }
            return columns;
        }

        /// <summary>The values of the columns' properties of item (an enum as its number).</summary>
        private static object[] ColumnValues<T>(List<KeyValuePair<string, PropertyInfo>> columns, T item)
        {
            return columns.Select(column => ColumnValue(column.Value.GetValue(item))).ToArray();
        }

        /// <summary>A property's value as a column takes it: an enum as its number.</summary>
        private static object ColumnValue(object value)
        {
            if (value is Enum)
            {
                return Convert.ChangeType(value, Enum.GetUnderlyingType(value.GetType()));
            }
            return value;
        }
    }
}

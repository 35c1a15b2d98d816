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
        private static string Key(string name)
        {
            return name.Replace(" ", "").Replace("_", "").ToLowerInvariant();
        }

        public static T Map<T>(DataRow row) where T : new()
        {
            T item = new T();
            Dictionary<string, PropertyInfo> props = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanWrite).GroupBy(p => Key(p.Name)).ToDictionary(g => g.Key, g => g.First());
            foreach (DataColumn column in row.Table.Columns)
            {
                if (!props.TryGetValue(Key(column.ColumnName), out PropertyInfo prop))
                {
                    continue;
                }

                object value = row[column];
                if (value == DBNull.Value)
                {
                    continue;
                }

                Type target = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
                prop.SetValue(item, target == typeof(string) ? Convert.ToString(value) : target.IsEnum ? Enum.ToObject(target, value) : Convert.ChangeType(value, target));
            }
            return item;
        }

        public static T First<T>(DataTable table) where T : new()
        {
            return table.Rows.Count == 0 ? default(T) : Map<T>(table.Rows[0]);
        }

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
            List<KeyValuePair<string, PropertyInfo>> columns = WritableColumns<T>(conn, table);
            string names = string.Join(",", columns.Select(column => "[" + column.Key + "]"));
            string values = string.Join(",", columns.Select((column, index) => "@p" + index));
            return conn.Insert("INSERT INTO [" + table + "] (" + names + ") VALUES (" + values + ")", ColumnValues(columns, item));
        }

        /// <summary>Saves item over the row of table with its Id (the same columns as InsertRow); the number of rows matched.</summary>
        public static int UpdateRow<T>(Connection conn, string table, T item, int id)
        {
            List<KeyValuePair<string, PropertyInfo>> columns = WritableColumns<T>(conn, table);
            string assignments = string.Join(",", columns.Select((column, index) => "[" + column.Key + "]=@p" + index));
            List<object> values = ColumnValues(columns, item).ToList();
            values.Add(id);
            return conn.Execute("UPDATE [" + table + "] SET " + assignments + " WHERE [Id]=@p" + columns.Count, values.ToArray());
        }

        /// <summary>The table's columns (read from an empty select) that a readable property of T matches, Id left out.</summary>
        private static List<KeyValuePair<string, PropertyInfo>> WritableColumns<T>(Connection conn, string table)
        {
            Dictionary<string, PropertyInfo> props = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead).GroupBy(p => Key(p.Name)).ToDictionary(g => g.Key, g => g.First());
            List<KeyValuePair<string, PropertyInfo>> columns = new List<KeyValuePair<string, PropertyInfo>>();
            foreach (DataColumn column in conn.Select("SELECT * FROM [" + table + "] WHERE 1=0").Columns)
            {
                PropertyInfo prop;
                if (column.ColumnName != "Id" && props.TryGetValue(Key(column.ColumnName), out prop))
                {
                    columns.Add(new KeyValuePair<string, PropertyInfo>(column.ColumnName, prop));
                }
            }
            return columns;
        }

        /// <summary>The values of the columns' properties of item (an enum as its number).</summary>
        private static object[] ColumnValues<T>(List<KeyValuePair<string, PropertyInfo>> columns, T item)
        {
            return columns.Select(column =>
            {
                object value = column.Value.GetValue(item);
                return value is Enum ? Convert.ChangeType(value, Enum.GetUnderlyingType(value.GetType())) : value;
            }).ToArray();
        }
    }
}

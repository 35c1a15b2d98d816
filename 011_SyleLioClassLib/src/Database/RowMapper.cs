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
        private static string Key(string name) => name.Replace(" ", "").Replace("_", "").ToLowerInvariant();

        public static T Map<T>(DataRow row) where T : new()
        {
            var item = new T();
            var props = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanWrite).GroupBy(p => Key(p.Name)).ToDictionary(g => g.Key, g => g.First());
            foreach (DataColumn column in row.Table.Columns)
            {
                if (!props.TryGetValue(Key(column.ColumnName), out var prop))
                    continue;
                var value = row[column];
                if (value == DBNull.Value)
                    continue;
                var target = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
                prop.SetValue(item, target == typeof(string) ? Convert.ToString(value) : target.IsEnum ? Enum.ToObject(target, value) : Convert.ChangeType(value, target));
            }
            return item;
        }

        public static T First<T>(DataTable table) where T : new() =>
            table.Rows.Count == 0 ? default(T) : Map<T>(table.Rows[0]);

        public static List<T> All<T>(DataTable table) where T : new() =>
            table.Rows.Cast<DataRow>().Select(Map<T>).ToList();
    }
}

using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;

namespace SyleLioClassLib.Utility
{
    /// <summary>
    /// Reads a CSV file (comma separated, fields may be quoted with "", a quote inside one written "")
    /// into a table: the first line names the columns, each later line is a row. Column 0, "id",
    /// numbers the rows 0, 1, 2 ... so a row can be picked by its id.
    /// </summary>
    public static class CsvParser
    {
        public static DataTable Parse(StreamReader reader)
        {
            DataTable table = new DataTable();
            table.Columns.Add("id");

            // the first record names the columns (blank or repeated names get a number)
            List<string> header = ReadRecord(reader);
            if (header == null)
            {
                return table;
            }
            for (int i = 0; i < header.Count; i++)
            {
                string name = header[i].Trim();
                if (name.Length == 0)
                {
                    name = "Column" + (i + 1);
                }
                string unique = name;
                int suffix = 2;
                while (table.Columns.Contains(unique))
                {
                    unique = name + suffix;
                    suffix++;
                }
                table.Columns.Add(unique);
            }

            // each later record is a row; blank lines are skipped, missing fields stay empty
            int id = 0;
            List<string> record = ReadRecord(reader);
            while (record != null)
            {
                if (record.Count > 1 || record[0].Length > 0)
                {
                    DataRow row = table.NewRow();
                    row[0] = id.ToString();
                    for (int i = 0; i < record.Count && i < header.Count; i++)
                    {
                        row[i + 1] = record[i].Trim();
                    }
                    table.Rows.Add(row);
                    id++;
                }
                record = ReadRecord(reader);
            }
            return table;
        }

        /// <summary>The fields of the next record (a quoted field may span lines); null at the end of the file.</summary>
        private static List<string> ReadRecord(StreamReader reader)
        {
            string line = reader.ReadLine();
            if (line == null)
            {
                return null;
            }

            List<string> fields = new List<string>();
            StringBuilder field = new StringBuilder();
            bool quoted = false;
            int position = 0;
            while (true)
            {
                // the end of the line ends the record unless a quoted field is open
                if (position >= line.Length)
                {
                    if (!quoted)
                    {
                        break;
                    }
                    string next = reader.ReadLine();
                    if (next == null)
                    {
                        break;
                    }
                    field.Append('\n');
                    line = next;
                    position = 0;
                    continue;
                }

                char character = line[position];
                if (quoted)
                {
                    // inside quotes: "" is a quote, " ends the quoted part
                    if (character == '"' && position + 1 < line.Length && line[position + 1] == '"')
                    {
                        field.Append('"');
                        position++;
                    }
                    else if (character == '"')
                    {
                        quoted = false;
                    }
                    else
                    {
                        field.Append(character);
                    }
                }
                else if (character == '"')
                {
                    quoted = true;
                }
                else if (character == ',')
                {
                    fields.Add(field.ToString());
                    field.Clear();
                }
                else
                {
                    field.Append(character);
                }
                position++;
            }
            fields.Add(field.ToString());
            return fields;
        }
    }
}

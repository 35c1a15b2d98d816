using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace SyleLioClassLib.Services
{
    /// <summary>
    /// The text form of the integration configuration files: one "name=value" setting a line,
    /// comment lines starting with '#'.
    /// </summary>
    public class KeyValueConfigurationText
    {
        private readonly Dictionary<string, string> _values;

        private KeyValueConfigurationText(string fullText, Dictionary<string, string> values, string comments)
        {
            FullText = fullText;
            _values = values;
            Comments = comments;
        }

        /// <summary>The whole text as read.</summary>
        public string FullText { get; }

        /// <summary>The comment lines, without their '#', joined by line breaks.</summary>
        public string Comments { get; }

        /// <summary>Reads the settings of a file; the last line naming a setting wins.</summary>
        public static KeyValueConfigurationText Read(Stream stream)
        {
            // The stream is read to its end as UTF-8 text.
            string fullText;
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
            {
                fullText = reader.ReadToEnd();
            }

            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            StringBuilder comments = new StringBuilder();
            foreach (string rawLine in fullText.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
            {
                string line = rawLine.Trim();

                // Comment lines are kept apart; blank lines and lines without '=' carry nothing.
                if (line.StartsWith("#", StringComparison.Ordinal))
                {
                    if (comments.Length > 0)
                    {
                        comments.Append(Environment.NewLine);
                    }
                    comments.Append(line.Substring(1).Trim());
                    continue;
                }
                int separator = line.IndexOf('=');
                if (separator <= 0)
                {
                    continue;
                }
                values[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
            }

            return new KeyValueConfigurationText(fullText, values, comments.ToString());
        }

        /// <summary>The value of a setting; an empty string when the file lacks it.</summary>
        public string GetString(string name)
        {
            string value;
            if (_values.TryGetValue(name, out value))
            {
                return value;
            }
            return string.Empty;
        }

        /// <summary>True when the setting reads "true" (any case).</summary>
        public bool GetBool(string name)
        {
            return string.Equals(GetString(name), "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The setting as a number; 0 when it is missing or no number.</summary>
        public int GetInt(string name)
        {
            int value;
            if (int.TryParse(GetString(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            {
                return value;
            }
            return 0;
        }

        /// <summary>Appends one setting line; line breaks in the value are made spaces so the line stays one.</summary>
        public static void AppendSetting(StringBuilder text, string name, object value)
        {
            string valueText = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
            if (value is bool)
            {
                valueText = (bool)value ? "true" : "false";
            }
            text.Append(name).Append('=').Append(valueText.Replace("\r", " ").Replace("\n", " ")).Append("\n");
        }

        /// <summary>Appends one comment line.</summary>
        public static void AppendComment(StringBuilder text, string comment)
        {
            text.Append("# ").Append(comment).Append("\n");
        }
    }
}

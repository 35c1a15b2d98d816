using System;
using System.Collections.Generic;
using System.IO;
using System.Web;

namespace SyleLioClassLib.Utility
{
    /// <summary>Texts looked up by key, from the embedded Resources/SystemMessages.txt ("key=text" lines).</summary>
    public static class SyleLioMessageUtility
    {
        private static readonly Lazy<Dictionary<string, string>> _messages = new Lazy<Dictionary<string, string>>(() =>
        {
            Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using (Stream stream = typeof(SyleLioMessageUtility).Assembly.GetManifestResourceStream("SyleLioClassLib.Resources.SystemMessages.txt"))
            using (StreamReader reader = new StreamReader(stream))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    int eq = line.IndexOf('=');
                    if (line.StartsWith("#") || eq < 1)
                    {
                        continue;
                    }

                    map[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
            return map;
        });

        /// <summary>The text of a key; an unknown key is returned as it is.</summary>
        public static string GetSystemMessage(string key)
        {
            return key != null && _messages.Value.TryGetValue(key, out string text) ? text : key ?? string.Empty;
        }

        public static string GetHtmlEncodedSystemMessage(string key)
        {
            return HttpUtility.HtmlEncode(GetSystemMessage(key));
        }

        /// <summary>The text made safe inside a JavaScript string that sits in an HTML attribute.</summary>
        public static string GetHtmlEncodedJavaScriptSystemMessage(string key)
        {
            return HttpUtility.HtmlEncode(HttpUtility.JavaScriptStringEncode(GetSystemMessage(key)));
        }

        /// <summary>Help texts are looked up like the other texts.</summary>
        public static string GetSystemHelpMessage(string key)
        {
            return GetSystemMessage(key);
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Web;

namespace SyleLioClassLib.Utility
{
    /// <summary>Texts looked up by key, from the embedded Resources/SystemMessages.txt ("key=text" lines).</summary>
    public static class SyleLioMessageUtility
    {
        private static readonly Lazy<Dictionary<string, string>> _messages = new Lazy<Dictionary<string, string>>(LoadMessages);

        /// <summary>The texts of the embedded file by key (case ignored); # lines are comments.</summary>
        private static Dictionary<string, string> LoadMessages()
        {
            Dictionary<string, string> messages = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using (Stream stream = typeof(SyleLioMessageUtility).Assembly.GetManifestResourceStream("SyleLioClassLib.Resources.SystemMessages.txt"))
            using (StreamReader reader = new StreamReader(stream))
            {
                // one "key=text" a line
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    int equals = line.IndexOf('=');
                    if (line.StartsWith("#") || equals < 1)
                    {
                        continue;
                    }

                    messages[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
            return messages;
        }

        /// <summary>The text of a key; an unknown key is returned as it is.</summary>
        public static string GetSystemMessage(string key)
        {
            if (key == null)
            {
                return string.Empty;
            }
            string text;
            if (_messages.Value.TryGetValue(key, out text))
            {
                return text;
            }
            return key;
        }

        /// <summary>The text HTML-encoded.</summary>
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

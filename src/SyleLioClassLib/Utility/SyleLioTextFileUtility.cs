using System;
using System.IO;
using System.Text;
using System.Web;

namespace SyleLioClassLib.Utility
{
    /// <summary>Text files kept in the web site's folder (the welcome-mail subject and body of a licence type).</summary>
    public static class SyleLioTextFileUtility
    {
        /// <summary>The text of the file in the site's folder; an empty string when there is no such file.</summary>
        public static string ReadWebServerFile(HttpRequest request, string fileName)
        {
            string path = Path.Combine(request.PhysicalApplicationPath, fileName);
            if (!File.Exists(path))
            {
                return string.Empty;
            }
            return File.ReadAllText(path, Encoding.UTF8);
        }

        /// <summary>Writes the text to the file in the site's folder; errorMsg tells why it failed (empty on success).</summary>
        public static bool WriteWebServerFile(HttpRequest request, string fileName, string text, out string errorMsg)
        {
            errorMsg = string.Empty;
            try
            {
                File.WriteAllText(Path.Combine(request.PhysicalApplicationPath, fileName), text, Encoding.UTF8);
                return true;
            }
            catch (Exception exception)
            {
                errorMsg = exception.Message;
                return false;
            }
        }
    }
}

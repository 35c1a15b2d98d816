using System;
using System.Text;
using System.Net;
using Newtonsoft.Json;
using System.Linq;

namespace QuariVo
{
    public partial class AuthServerRestApi
    {
        /// <summary>
        /// Sets the basic HTTP authorization header using HttpWebRequest (legacy method).
        /// </summary>
        /// <param name="request">HttpWebRequest to add authorization header to</param>
        private void SetBasicHttpAuthorizationHeaderLegacy(WebRequest request)
        {
            WriteTraceFile("", "[AuthServerRestApi] Setting Basic Auth Headers (Legacy HttpWebRequest)");
            // Only LoginName is checked and the result is only traced; the header is still sent
            // when credentials are blank.
            if (string.IsNullOrEmpty(this.LoginName))
            {
                WriteTraceFile("", "[AuthServerRestApi] Basic Auth Header has some blank credentials");
            }
            // Credentials are joined as "name:key" and Base64-encoded from UTF-8.
            string encodedAuthorization = Convert.ToBase64String(Encoding.UTF8.GetBytes(this.LoginName + ":" + this.LoginKey));
            request.Headers.Add("Authorization", "Basic " + encodedAuthorization);
        }

        [Obsolete("Use CreateJsonFromObject or strongly-typed models instead")]
        public static string CreateJsonArrayProperty(string prop, string val, bool lastProp)
        {
            // Both prop and val are inserted verbatim, so val must already be valid JSON array
            // text such as "[1,2]".
            string sRet = " \"" + prop + "\": " + val;
            // Every property except the last gets a trailing comma, so callers must pass lastProp
            // true for the final one.
            if (lastProp == false)
            {
                sRet += ",";
            }
            return sRet;
        }

        /// <summary>
        /// Creates a JSON property string for boolean values.
        /// </summary>
        [Obsolete("Use CreateJsonFromObject or strongly-typed models instead")]
        public static string CreateJsonBoolProperty(string prop, bool val, bool lastProp)
        {
            // bool.ToString gives "True"/"False"; lowercasing produces the JSON literals
            // true/false.
            string sRet = " \"" + prop + "\": " + val.ToString().ToLower();
            if (lastProp == false)
            {
                sRet += ",";
            }
            return sRet;
        }

        /// <summary>
        /// Creates a JSON property string for integer values.
        /// </summary>
        [Obsolete("Use CreateJsonFromObject or strongly-typed models instead")]
        public static string CreateJsonIntProperty(string prop, int val, bool lastProp)
        {
            string sRet = " \"" + prop + "\": " + val.ToString();
            if (lastProp == false)
            {
                sRet += ",";
            }
            return sRet;
        }

        /// <summary>
        /// Creates a JSON property string for string values.
        /// Uses Newtonsoft.Json for proper escaping.
        /// </summary>
        [Obsolete("Use CreateJsonFromObject or strongly-typed models instead")]
        public static string CreateJsonStringProperty(string prop, string val, bool lastProp)
        {
            // JsonConvert.ToString returns the value already quoted and escaped; trimming the
            // outer quotes lets the escaped text be wrapped again below. A null value yields null,
            // which trims to "null" and is then emitted as the string "null".
            string stemp = JsonConvert.ToString(val);
            if (stemp.Length >= 2 && stemp[0] == '"' && stemp[stemp.Length - 1] == '"')
            {
                stemp = stemp.Substring(1, stemp.Length - 2);
            }
            string sRet = " \"" + prop + "\": \"" + stemp + "\"";
            if (lastProp == false)
            {
                sRet += ",";
            }
            return sRet;
        }

        /// <summary>
        /// Adds server account information to JSON string builder.
        /// Uses LoginName and LoginKey instance properties.
        /// </summary>
        private void AddServerAccountInfo(StringBuilder sb)
        {
            if (_useHttpHeader)
            {
                // If using HTTP headers, skip adding credentials to JSON body
                return;
            }

            WriteTraceFile("", "[AuthServerRestApi] Setting Json Account Info");
            if (string.IsNullOrEmpty(this.LoginName))
            {
                WriteTraceFile("", "[AuthServerRestApi] Setting Json Account has some blank credentials");
            }

            // Both account fields are always written with trailing commas, so the caller must
            // append at least one more property after them.
            sb.Append(CreateJsonStringProperty("spAccountLoginName", LoginName, false));
            sb.Append(CreateJsonStringProperty("spAccountLoginKey", LoginKey, false));
        }
    }
}

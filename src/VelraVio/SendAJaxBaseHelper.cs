/*
 * Builds small JSON reply strings by hand for AJAX handlers. Each property helper returns one name
 * and value fragment, with a trailing comma unless it is marked last, and the two formatters join
 * the fragments inside braces.
 */
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Text;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Enums;

namespace VelraVio
{
    public class SendAJaxBaseHelper: spCommonPage
    {
        protected static string CreateJsonIntProperty(string prop, int val, bool lastProp)
        {
            // The integer is written unquoted, and the property name is not escaped.
            var jsonIntProperty = " \"" + prop + "\": " + val;
            if (!lastProp)
                jsonIntProperty += ",";
            return jsonIntProperty;
        }

        protected static string CreateJsonStringProperty(string prop, string val, bool lastProp)
        {
            // The value is passed through the JavaScriptStringEncode extension and wrapped in
            // quotes.
            var jsonStringProperty = " \"" + prop + "\": \"" + val.JavaScriptStringEncode() + "\"";
            if (!lastProp)
                jsonStringProperty += ",";
            return jsonStringProperty;
        }

        protected static string FormatAjaxResponse(int errorCode, string errorMsg)
        {
            var sb = new StringBuilder();

            // Example: FormatAjaxResponse(0, "OK") returns { "errorCode": 0, "errorMessage":
            // "OK"}.
            sb.Append("{");
            sb.Append(CreateJsonIntProperty("errorCode", errorCode, false));
            sb.Append(CreateJsonStringProperty("errorMessage", errorMsg, true));
            sb.Append("}");
            return sb.ToString();
        }

        protected static string FormatPushStatusAjaxResponse(int errorCode, string errorMsg, int secondsRemaining)
        {
            var sb = new StringBuilder();

            sb.Append("{");
            sb.Append(CreateJsonIntProperty("secondsRemaining", secondsRemaining, false));
            sb.Append(CreateJsonIntProperty("errorCode", errorCode, false));
            // errorMessage is passed as last, so no comma comes before the closing brace.
            sb.Append(CreateJsonStringProperty("errorMessage", errorMsg, true));
            sb.Append("}");
            return sb.ToString();
        }

    }
}

/*
 * Answers JSON calls made to this page. Page_Load sends any request whose content type mentions
 * json to ProcessRequest, which checks the session and passes the raw body to ServerJsonHelper
 * when the check succeeds. When the check fails, or an exception is thrown, it builds a
 * ServerResponse error object instead. Each outcome ends as a string that becomes the only
 * response body, sent with a JSON content type.
 */
#region Using Directives

using System;
using System.IO;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using SyleLioClassLib.Enums;
using Newtonsoft.Json.Linq;

#endregion

namespace VelraVio
{
    /// <summary>
    /// Json.NET serializes public fields, so errorCode, errorMessage, recordsEffected and type
    /// become the keys of the JSON sent back.
    /// </summary>
    public class ServerResponse
    {
        public const string DELETE_ITEMS = "delete_items";
        public const string CHECK_PUSH_STATUS = "check_push_completed";
        public const string GENERIC = "generic";
        public const string WRITE_TRACE = "trace";

        public short errorCode;
        public string errorMessage = "OK";
        public int recordsEffected = 1;
        public string type = GENERIC;

        public ServerResponse(string in_type, string in_response_msg, short in_response_code)
        {
            errorMessage = in_response_msg;
            errorCode = in_response_code;
            type = in_type;
        }

        public ServerResponse(string in_type, int in_recordsEffected, string in_response_msg, short in_response_code)
        {
            errorMessage = in_response_msg;
            errorCode = in_response_code;
            type = in_type;
            recordsEffected = in_recordsEffected;
        }
    }

    public class Serverui : spCommonPage
    {
        #region Class Members

        protected HtmlForm form1;

        #endregion
        #region Page Methods

        protected void Page_Load(object sender, EventArgs e)
        {
            // Requests without json in the content type skip ProcessRequest and render as an
            // ordinary page.
            if (Request.ContentType.Contains("json"))
            {
                ProcessRequest();
            }
        }

        private object FormatError(string type, string msg, short rc)
        {
            return new ServerResponse(type, msg, rc);
        }

        private void ProcessRequest()
        {
            string response;
            try
            {
                // Only GoodToGo reads the body; each other outcome returns an error object whose
                // message and code name the failed check.
                switch (CheckSessionjQuery())
                {
                    case CheckSessionJQueryResponse.GoodToGo:
                        // The whole body is read as text and handed, with this page, to
                        // ServerJsonHelper, and the string it returns is sent as is.
                        response = ServerJsonHelper.ProcessRequest(new StreamReader(Request.InputStream).ReadToEnd(), this);
                        break;
                    case CheckSessionJQueryResponse.BadFood:
                        response = JToken.FromObject(FormatError(Fido.server_response.GENERIC, "BADFOOD", 6666)).ToString();
                        break;
                    case CheckSessionJQueryResponse.NoSession:
                        response = JToken.FromObject(FormatError(Fido.server_response.GENERIC, "NOSESSION", 6667)).ToString();
                        break;
                    default:
                        response = JToken.FromObject(FormatError(Fido.server_response.GENERIC, "INVALIDREQ", 6668)).ToString();
                        break;
                }
            }
            catch (Exception ex)
            {
                response = JToken.FromObject(FormatError(Fido.server_response.GENERIC, ex.Message, 9999)).ToString();
            }

            // Clear drops any buffered output so only the response string is sent; End stops the
            // page from rendering afterwards and sits outside the try, so the exception End raises
            // is not turned into an error response.
            Response.Clear();
            Response.ContentType = "application/json; charset=utf-8";
            Response.Write(response);
            Response.End();
        }

        #endregion Page Methods
    }
}

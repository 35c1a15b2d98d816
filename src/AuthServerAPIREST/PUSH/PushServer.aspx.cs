/*
 * Accepts JSON requests at a page endpoint and hands the parsed body to the shared REST processor,
 * along with its lowercased "type" value and credentials read from the HTTP headers. Page_Load
 * calls ProcessRequest only when the content type mentions json, so any other request falls
 * through to normal page rendering. A body that parses to null, a missing type or any exception
 * becomes a server_response error with code 9999, serialized through JToken. The response is
 * cleared and ended, so nothing but the JSON string is sent.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SyleLioClassLib.Utility;
using SyleLioClassLib.Configuration;

namespace AuthServerAPIREST.PUSH
{
    public class PushServer : VelraVio.spCommonPage
    {
        protected HtmlHead Head1;
        protected HtmlForm form1;

        protected void Page_Load(object sender, EventArgs e)
        {
            // String.Contains is an ordinal, case-sensitive match, so "application/json" and
            // "text/json" qualify but an upper-case "JSON" does not.
            if (Request.ContentType.Contains("json"))
            {
                ProcessRequest();
            }
        }

        /// <summary>
        /// create a error response object
        /// </summary>
        protected object FormatError(string type, string msg, short rc)
        {
            // Callers turn the returned server_response into a JObject with JToken.FromObject and
            // write it as the response body.
            return new VelraVio.Fido.server_response(type, msg, rc);
        }

        /// <summary>
        /// process restful request as json
        /// </summary>
        protected void ProcessRequest()
        {
            string req;
            dynamic json;
            string jResponse;
            try
            {
                using (StreamReader Reader = new StreamReader(Request.InputStream))
                {
                    req = Reader.ReadToEnd();
                }

                // A body that parses to null, such as an empty one, is answered right here;
                // malformed JSON throws instead and is handled by the catch below.
                json = JsonConvert.DeserializeObject<dynamic>(req);

                if (json == null)
                {
                    JObject errorJson = (JObject)JToken.FromObject(FormatError(VelraVio.Fido.server_response.GENERIC, "Invalid Json request", 9999));
                    Response.Clear();
                    Response.ContentType = "application/json; charset=utf-8";
                    Response.Write(errorJson.ToString());
                    Response.End();
                    return;
                }

                // A missing "type" key produces an error response, not an exception.
                if (json["type"] == null) 
                {
                    jResponse = ((JObject)JToken.FromObject(FormatError(VelraVio.Fido.server_response.GENERIC, "type missing in request", 9999))).ToString();
                }
                else
                {
                    // The type is lowercased before dispatch, so "Register" and "register" are
                    // passed to the processor identically.
                    String RequestType = json["type"].ToString().ToLower();
                    String username;
                    String password;
                    // Credentials come from the HTTP headers of the current context, not from the
                    // JSON body.
                    VelraVio.WebUtil.GetHttpHeaderCreds(this.Context, out username, out password);
                    jResponse = VelraVio.Fido.RestApiProcessor.ProcessRequest(json,
                                                                                   username,
                                                                                   password,
                                                                                   RequestType,
                                                                                   this);
                }
            }
            catch (Exception ex)
            {
                // The exception's own message is returned to the caller as the error text.
                jResponse = ((JObject)JToken.FromObject(FormatError(VelraVio.Fido.server_response.GENERIC, ex.Message, 9999))).ToString();
            }
            // Clearing first drops any page output already buffered, so the body holds only the
            // JSON.
            Response.Clear();
            Response.ContentType = "application/json; charset=utf-8";
            Response.Write(jResponse);
            Response.End();
        }
    }
}

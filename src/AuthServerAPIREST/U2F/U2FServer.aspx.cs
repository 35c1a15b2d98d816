/*
 * Handles JSON posts to this page as a REST endpoint, passing every other request through to
 * normal page processing. The request body is read and parsed, the required "type" field is
 * checked, and caller credentials are taken from the HTTP authentication header. The work then
 * goes to RestApiProcessor.ProcessRequest, whose string result is written back as UTF-8 JSON
 * before the response is ended. Parse failures, a missing type and thrown exceptions all become a
 * serialized server_response with code 9999.
 */
using VelraVio;
using System;
using System.IO;
using Newtonsoft.Json;
using VelraVio.Fido;
using Newtonsoft.Json.Linq;

namespace AuthServerAPIREST.U2F
{
    public partial class U2FServer : spCommonPage
    {
        //--------------------------------------------------------------------------------------------------------------
        // Page_Load()
        // 
        //--------------------------------------------------------------------------------------------------------------
        protected void Page_Load(object sender, EventArgs e)
        {
            // Only content types containing "json" are dispatched; any other request falls through
            // and renders the page as usual.
            if (Request.ContentType.Contains("json"))
            {
                ProcessRequest();
                return;
            }

        }//protected void Page_Load(object sender, EventArgs e)

        //--------------------------------------------------------------------------------------------------------------
        // FormatError()
        // 
        //--------------------------------------------------------------------------------------------------------------
        protected object FormatError(string type, string msg, short rc)
        {
            // Returned as object so callers can turn it into a JObject with JToken.FromObject and
            // serialize it.
            VelraVio.Fido.server_response r = new VelraVio.Fido.server_response(type, msg, rc);
            return r;
        }//protected object FormatError(string type, string msg, short rc)

        //--------------------------------------------------------------------------------------------------------------
        // ProcessRequest()
        // 
        //--------------------------------------------------------------------------------------------------------------
        protected void ProcessRequest()
        {
            string req_json = null;
            string ret_data = null;

            try
            {
                using (StreamReader inputStream = new StreamReader(Request.InputStream))
                {
                    req_json = inputStream.ReadToEnd();
                }

                // An empty body deserializes to null and is answered below; malformed JSON throws
                // instead and is reported by the catch block.
                dynamic req_data = JsonConvert.DeserializeObject<object>(req_json);
                if (req_data == null)
                {
                    JObject jo = (JObject)JToken.FromObject(FormatError(VelraVio.Fido.server_response.GENERIC, "Invalid Json request", 9999));
                    Response.Clear();
                    Response.ContentType = "application/json; charset=utf-8";
                    Response.Write(jo.ToString());
                    Response.End();
                    return;
                }

                //
                // The 'type' must be supplied on every request
                //
                if (req_data["type"] == null)
                {
                    ret_data = ((JObject)JToken.FromObject(FormatError(VelraVio.Fido.server_response.GENERIC, "type missing in request", 9999))).ToString();
                }
                else
                {
                    // Lowercasing lets "Register" and "register" select the same operation.
                    dynamic type_str = req_data["type"].ToString().ToLower();
                    // 
                    // Read the credentials supplied in the Http Auth header
                    //
                    string auth_id, passwd;
                    VelraVio.WebUtil.GetHttpHeaderCreds(Context, out auth_id, out passwd);
                    ret_data = RestApiProcessor.ProcessRequest(req_data, auth_id, passwd, type_str, this);
                }
            }
            catch(Exception exc)
            {
                // The exception's message text is sent back to the client inside the error object.
                ret_data = ((JObject)JToken.FromObject(FormatError(VelraVio.Fido.server_response.GENERIC, exc.Message, 9999))).ToString();
            }

            // Both the processor result and the error strings end up in ret_data, so they share
            // this one write path.
            Response.Clear();
            Response.ContentType = "application/json; charset=utf-8";
            Response.Write(ret_data);
            Response.End();
        }//protected void ProcessRequest()
    }
}

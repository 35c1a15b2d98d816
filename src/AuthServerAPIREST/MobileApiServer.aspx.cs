/*
 * Handles JSON requests on page load. It reads the whole request body, parses it as dynamic JSON,
 * and passes it on to a REST processor along with a lowercased "type" value and two values taken
 * from the HTTP headers. Each result, including an empty body, a missing type or a thrown
 * exception, is written back as JSON. Errors are serialized through JToken with code 9999.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.IO;
using Newtonsoft.Json;

namespace AuthServerAPIREST
{
    public partial class MobileApiServer : VelraVio.spCommonPage
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            // Requests whose content type does not contain "json" skip processing and render as a
            // normal page.
            if (Request.ContentType.Contains("json"))
            {
                ProcessRequest();
            }
        }

        protected object FormatError(string type, string msg, short rc)
        {
            return new VelraVio.Fido.server_response(type, msg, rc);
        }

        protected void ProcessRequest()
        {
            string rv;
            try
            {
                dynamic request;
                using (StreamReader str = new StreamReader(Request.InputStream))
                {
                    string req = str.ReadToEnd();
                    // An empty body deserializes to null and is handled below, while malformed
                    // JSON throws and lands in the catch block.
                    request = JsonConvert.DeserializeObject(req);
                }

                if (request == null)
                {
                    Newtonsoft.Json.Linq.JObject jsonO = (Newtonsoft.Json.Linq.JObject)Newtonsoft.Json.Linq.JToken.FromObject(FormatError(VelraVio.Fido.server_response.GENERIC, "Invalid Json request", 9999));
                    Response.Clear();
                    Response.ContentType = "application/json; charset=utf-8";
                    Response.Write(jsonO.ToString());
                    Response.End();
                    return;
                }

                if (request["type"] == null)
                {
                    rv = ((Newtonsoft.Json.Linq.JObject)Newtonsoft.Json.Linq.JToken.FromObject(FormatError(VelraVio.Fido.server_response.GENERIC, "type missing in request", 9999))).ToString();
                } else
                {
                    // Lowercasing makes "Auth" and "auth" select the same request type.
                    dynamic request_type = request["type"].ToString().ToLower();
                    string rp_orgid;
                    string rp_searchtype;

                    // The org id and search type come from the request headers, not from the JSON
                    // body.
                    VelraVio.WebUtil.GetHttpHeaderCreds(Context, out rp_orgid, out rp_searchtype);
                    rv = VelraVio.Fido.RestApiProcessor.ProcessRequest(request, rp_orgid, rp_searchtype, request_type, this);
                }
            }
            catch (Exception ex)
            {
                // The exception message becomes the error text sent to the client.
                rv = ((Newtonsoft.Json.Linq.JObject)Newtonsoft.Json.Linq.JToken.FromObject(FormatError(VelraVio.Fido.server_response.GENERIC, ex.Message, 9999))).ToString();
            }

            Response.Clear();
            Response.ContentType = "application/json; charset=utf-8";
            Response.Write(rv);
            Response.End();
        }
    }
}

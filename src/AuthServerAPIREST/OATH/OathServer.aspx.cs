/*
 * Handles JSON requests sent to this page and always answers them with a JSON body. Page_Load
 * passes requests whose content type mentions json to ProcessRequest, which reads the whole
 * request body, parses it and checks for a "type" field. Valid requests, along with credentials
 * read from HTTP headers, go to RestApiProcessor.ProcessRequest, and its string result becomes the
 * response. Invalid JSON, a missing type and any thrown exception are turned into a serialized
 * server_response error instead.
 */
using System;
using System.Web;
using System.IO;
using System.Diagnostics;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using VelraVio;
using VelraVio.Fido;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AuthServerAPIREST.OATH
{
    public partial class OathServer : spCommonPage
    {
        /// <summary>
        /// Requests whose content type does not contain "json" never reach ProcessRequest.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
           
                // Only handle JSON requests
               if (Request.ContentType.Contains("json"))
                    ProcessRequest();
            
        }

        /// <summary>
        /// Returned as object so callers can pass it straight to JToken.FromObject for
        /// serialization.
        /// </summary>
        protected object FormatError(string type, string msg, short rc)
        {
            server_response sr = new server_response(type, msg, rc);

            return sr;
        }

        
        protected void ProcessRequest()
        {
            string restApiResponse;

            try
            {
                JObject jsonResponse;
                string requestJson;

                // Extract the POST buffer, the request JSON document 
                using (StreamReader stmReader = new StreamReader(Request.InputStream))
                {
                    requestJson = stmReader.ReadToEnd();
                }

                // Deserialize it into a dynamic object
                dynamic jsonO = JsonConvert.DeserializeObject<object>(requestJson);

                // Handle invalid JSON documents
                if (jsonO == null)
                    restApiResponse = JToken.FromObject(FormatError(server_response.GENERIC, "Invalid Json request", 9999)).ToString();
                else if (jsonO["type"] == null)    // Handle missing type in request
                    restApiResponse = JToken.FromObject(FormatError(server_response.GENERIC, "type missing in request", 9999)).ToString();
                else
                {
                    // The type is lowercased first, so "Register" and "register" reach
                    // RestApiProcessor as the same value.
                    string s = jsonO["type"].ToString().ToLower();

                    // Detect username / apikey headers
                    string apiKey;
                    string userName;
                    WebUtil.GetHttpHeaderCreds(Context, out userName, out apiKey);

                    // Process request
                    restApiResponse = RestApiProcessor.ProcessRequest(jsonO, userName, apiKey, s, this);
                }
            }
            catch (Exception e)
            {
                // Exceptions thrown while parsing or processing, such as malformed JSON, become a
                // generic error with code 9999 and the exception message.
                restApiResponse = JToken.FromObject(FormatError(server_response.GENERIC, e.Message, 9999)).ToString();
            }

            // Post REST API response
            Response.Clear();
            Response.ContentType = "application/json; charset=utf-8";
            Response.Write(restApiResponse);
            Response.End();
        }

    }
}

/*
 * Answers JSON requests by reading the request body, parsing it into a dynamic Newtonsoft token,
 * and sending each request with a "type" field to RestApiProcessor when the session check returns
 * ALLOW. Missing JSON, a missing type, a refused or absent session, and thrown exceptions each
 * become a server_response object serialized to JSON. Every path ends by clearing the response and
 * writing one JSON body. The unparsable-body path writes and ends at once, while the other paths
 * set myResponse and share the write at the end.
 */
using System;
using VelraVio;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Services.Audit;
using SyleLioClassLib.Models;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Dynamic;

namespace VelraVio.Fido
{
    public partial class server : spCommonPage
    {
        /// <summary>
        /// Main Entry into this class
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void Page_Load(object sender, EventArgs e)
        {
            // Requests whose content type does not contain "json" are skipped, so this page writes
            // nothing for them.
            if (Request.ContentType.Contains("json"))
            {
                ProcessRequest();
            }
        }

        /// <summary>
        /// The return codes used in this class are 9999, 6666 and 6667, and each fits in the Int16
        /// parameter.
        /// </summary>
        private object FormatError(string type, string msg, Int16 rc)
        {
            return new server_response(type, msg, rc);
        }
        private void ProcessRequest()
        {
            string myResponse;
            JObject instance;

            dynamic JsonWebRequest;

            try
            {
                using (StreamReader reader = new StreamReader(Request.InputStream))
                {
                    // The non-generic overload returns a JToken, which is a JObject for an object
                    // body, or null for an empty body, so the string indexing below is resolved at
                    // run time.
                    JsonWebRequest = JsonConvert.DeserializeObject(reader.ReadToEnd());
                }

                // Validate request, ensure parameters are present
                if (JsonWebRequest == null)
             
                {
                    // This path ends the response here, so it never reaches the shared write at
                    // the end of the method.
                    instance = (JObject)JToken.FromObject(FormatError(server_response.GENERIC, "Invalid Json request", 9999));
                    Response.Clear();
                    Response.ContentType = "application/json; charset=utf-8";
                    Response.Write(instance.ToString());
                    Response.End();
                    return;
                }

                // identify the request type the client is looking for
                if (JsonWebRequest["type"] == null)
                {

                    // Only a missing "type" key is rejected here; an empty value still goes
                    // through the session check.
                    instance = (JObject)JToken.FromObject(FormatError(server_response.GENERIC, "type missing in request", 9999));
                    myResponse = instance.ToString();
                }
                else
                {
                    // The type is lowercased before dispatch, but the provisioning comparison
                    // ignores case anyway.
                    string requestType = JsonWebRequest["type"].ToString().ToLower();

                    // The ALLOW case calls the processor, DISALLOW returns a fixed error, and any
                    // other result returns a no-session error.
                    switch (CheckSessionjQuery())
                    {
                        case SyleLioClassLib.Enums.CheckSessionJQueryResponse.ALLOW:

                            if (requestType.Equals(server_response.PROVISION_OATH_DEVICE, StringComparison.OrdinalIgnoreCase)) // mobile call - no session
                            {
                                // Provisioning passes empty customer and key values and no user
                                // name; like the other branch, it writes the processor's JSON
                                // text unchanged.
                                dynamic x = RestApiProcessor.ProcessRequest(JsonWebRequest, string.Empty, string.Empty, requestType, this);
                                myResponse = x;
                            }
                            else
                            {
                                // Non-provisioning calls read the login name from the page
                                // session, so they depend on a current user being present.
                                string user = m_ospSession.CurrentUser.LoginName;
                                String apiCustomerPk, apiKeyPk;
                                // The customer and key values come from the HTTP headers and are
                                // passed to the processor unchanged.
                                WebUtil.GetHttpHeaderCreds(Context, out apiCustomerPk, out apiKeyPk);

                                myResponse = RestApiProcessor.ProcessRequest(JsonWebRequest, apiCustomerPk, apiKeyPk, requestType, this, user);
                            }

                            break;

                        case SyleLioClassLib.Enums.CheckSessionJQueryResponse.DISALLOW:
                            // A refused session gives message "BADFOOD" with code 6666, while the
                            // default branch gives "NOSESSION" with 6667.
                            instance = (JObject)JToken.FromObject(FormatError(server_response.GENERIC, "BADFOOD", 6666));
                            myResponse = instance.ToString();
                            break;

                        default:
                            instance = (JObject)JToken.FromObject(FormatError(server_response.GENERIC, "NOSESSION", 6667));
                            myResponse = instance.ToString();
                            break;
                    }
                }


            }
            catch (Exception ex)
            {
                // Any exception in parsing, the session check or processing returns its message to
                // the client with code 9999.
                instance = (JObject)JToken.FromObject(FormatError(server_response.GENERIC, ex.Message, 9999));
                myResponse = instance.ToString();
            }

            // Return a 200 OK response.
            Response.Clear();
            // Each path that reaches this point writes the text in myResponse as UTF-8 JSON and
            // then ends the response.
            Response.ContentType = "application/json; charset=utf-8";
            Response.Write(myResponse);
            Response.End();

        }

    }
}

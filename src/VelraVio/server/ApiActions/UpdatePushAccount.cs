/*
 * Handles an API request that swaps the push-notification token of a user's device. Applies
 * matches the request type, and Execute reads pushType, oldToken, newToken, a device identifier
 * and provisionToken from the dynamic JSON, returning a formatted error at the first required
 * field that is missing. Once every field is present, it traces the request, opens a database
 * connection and calls AuthServerApi.UpdateMobilePushNotification, turning the outcome into a
 * success response or an error carrying the API's audit code. The final result is traced as JSON,
 * but the early validation returns skip that trace.
 */
using SyleLioClassLib;
using SyleLioClassLib.Database;
using System;
using System.Web;
using System.Web.Script.Serialization;
using SyleLioClassLib.Extensions;
using Newtonsoft.Json.Linq;
using Constants = SyleLioClassLib.Constants;

namespace VelraVio.server.ApiActions
{
    public class UpdatePushAccount : ApiAction, IApiAction
    {
        /// <summary>
        /// Compares ordinally and ignores case, so any casing of the update-push-user-device type
        /// selects this action.
        /// </summary>
        public bool Applies(string type)
        {
            return type.Equals(Fido.server_response.UPDATE_PUSH_USER_DEVICE,
                                                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The username, partner and IP values are used only for trace writes, and the trace flag
        /// is passed to every FormatError call.
        /// </summary>
        public object Execute(dynamic json, string username, spCommonPage sp, TablePartner partner,
                                                                bool trace, string serverAppId)
        {
            object result;

            string oldToken = string.Empty;
            string newToken = string.Empty;
            // When pushType is absent, updateType stays 0 and is passed to the API as that value.
            int updateType = 0;

            if (json["pushType"] != null)
                updateType = (int)json["pushType"];

            if (json["oldToken"] != null)
                oldToken = json["oldToken"].ToString();

            // The two token checks return an error without writing a request trace, unlike the
            // deviceId and provisionToken failures below.
            if (oldToken.IsNullOrEmpty())
            {
                result = FormatError(Fido.server_response.UPDATE_PUSH_USER_DEVICE, "oldToken is missing in request", 
                                                           Constants.AuditResultCode.DiagnosticTrace, trace);

                return result;
            }

            if (json["newToken"] != null)
                newToken = json["newToken"].ToString();

            if(newToken.IsNullOrEmpty())
            {
                result = FormatError(Fido.server_response.UPDATE_PUSH_USER_DEVICE, "newToken is missing in request", 
                                                        Constants.AuditResultCode.DiagnosticTrace, trace);

                return result;
            }

            string deviceId;

            // The IP data is read before the remaining checks because their error traces need the
            // IP string. The same object is later handed to AuthServerApi.
            var ipData = sp.GetIpAddressData();
            var ip = ipData.ToString();
         
            // deviceId takes precedence over tokenId. For example, {"deviceId":"A","tokenId":"B"}
            // yields "A". Only presence is checked here, so an empty deviceId string is accepted.
            if (json["deviceId"] != null)
            {
                deviceId = json["deviceId"].ToString();
            }
            else if (json["tokenId"] != null)
            {
                deviceId = json["tokenId"].ToString();
            }
            else
            {
                result = FormatError(Fido.server_response.UPDATE_PUSH_USER_DEVICE, "deviceId/tokenId is missing in request",
                                                    Constants.AuditResultCode.DiagnosticTrace, trace);
                WriteTraceRequestError(username, Fido.server_response.UPDATE_PUSH_USER_DEVICE +
                                    ": deviceId/tokenId", ip, partner);
                return result;
            }

            string provisionToken;
            if (json["provisionToken"] != null)
            {
                provisionToken = json["provisionToken"].ToString();
            }
            else
            {
                result = FormatError(Fido.server_response.UPDATE_PUSH_USER_DEVICE, "provisionToken is missing in request",
                                                   Constants.AuditResultCode.DiagnosticTrace, trace);
                WriteTraceRequestError(username, Fido.server_response.UPDATE_PUSH_USER_DEVICE + ": Bad Request - No provisionToken",
                                    ip, partner);

                return result;
            }

            // The outer try catches failures in serializing and tracing the request and in
            // constructing the connection. The inner try handles errors after the connection
            // exists, so that the finally can close it.
            try
            {
                string strJson = json.ToString();

                WriteTraceRequestJson(username, strJson, ip, partner);

                Connection con = new Connection();

                try
                {
                    // If Connect returns false, the connection's last error text becomes both the
                    // trace message and the error message in the response.
                    if (con.Connect(false))
                    {
                        con.OpenConnection();

                        var api = new AuthServerApi()
                        {
                            ApiRequestData = FormatJson(strJson) ,
                            IpAddressData = ipData
                        };

                        // On failure the API object exposes ErrorMsg and ErrorCode, which are used
                        // for both the trace and the response.
                        bool success = api.UpdateMobilePushNotification(con, updateType, oldToken, newToken, deviceId, 
                                                                                                            provisionToken);
                        if (!success)
                        {
                            // Produces text such as "<type>: Api Error=<message> Code=<code>" for
                            // the trace log only.
                            string strError = string.Format("{0}: Api Error={1} Code={2}",
                                                               Fido.server_response.UPDATE_PUSH_USER_DEVICE,
                                                            api.ErrorMsg, api.ErrorCode);

                            WriteTraceRequestError(username, strError, ip, partner);
                        }

                        // Only API failures map their own code through AuditResultCode.Find.
                        // Connection and exception failures use DiagnosticTrace.
                        result = (success) ? new Fido.server_response(Fido.server_response.UPDATE_PUSH_USER_DEVICE)
                                           : FormatError(Fido.server_response.UPDATE_PUSH_USER_DEVICE, api.ErrorMsg,
                                             Constants.AuditResultCode.Find(api.ErrorCode.Code), trace);
                    }
                    else
                    {
                        WriteTraceRequestError(username, Fido.server_response.UPDATE_PUSH_USER_DEVICE + ": Error: "
                                                   + con.GetLastError(), ip, partner);

                        result = FormatError(Fido.server_response.UPDATE_PUSH_USER_DEVICE, con.GetLastError(),
                                                            Constants.AuditResultCode.DiagnosticTrace, trace);
                    }
                }
                catch (Exception exc)
                {
                    WriteTraceRequestError(username, Fido.server_response.UPDATE_PUSH_USER_DEVICE + ": Error: "
                                                + exc.Message, ip, partner);

                    result = FormatError(Fido.server_response.UPDATE_PUSH_USER_DEVICE, exc.Message,
                                                        Constants.AuditResultCode.DiagnosticTrace, trace);
                }
                finally
                {
                    // Runs after success, after a failed Connect and after exceptions alike, so
                    // CloseConnection is called even when OpenConnection never ran.
                    con.CloseConnection();
                }
            }
            catch (Exception exc)
            {
                WriteTraceRequestError(username, Fido.server_response.UPDATE_PUSH_USER_DEVICE + ": Error: "
                                            + exc.Message, ip, partner);

                result = FormatError(Fido.server_response.UPDATE_PUSH_USER_DEVICE, exc.Message,
                                                    Constants.AuditResultCode.DiagnosticTrace, trace);
            }

            // The result is serialized through JToken and cast to JObject, so it must serialize to
            // a JSON object for this response trace to succeed.
            WriteTraceResponseJson(username, ((JObject)JToken.FromObject(result)).ToString(), ip, partner);
            return result;
        }
    }
}

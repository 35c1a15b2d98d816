/*
 * Handles a callback that reports the result of a push or tap authentication. Applies stores which
 * of the two response kinds arrived. Execute then reads the approval flag and request id from
 * fields that differ by kind, and rejects the request when the id is missing. It then checks the
 * partner's push permissions over a new database connection and validates the push token. Applies
 * must run before Execute on the same instance, because Execute branches on the stored type.
 */
using Newtonsoft.Json.Linq;
using VelraVio.Fido;
using SyleLioClassLib;
using SyleLioClassLib.Database;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Models;
using System;

namespace VelraVio.server.ApiActions
{
    public class ReceivePush : ApiAction, IApiAction
    {
        /// <summary>
        /// Holds the type last passed to Applies; Execute uses it to choose which fields to read
        /// and puts it in every trace and error message.
        /// </summary>
        private string _requestType;

        public bool Applies(string type)
        {
            // Stored even when neither type matches, so every call overwrites the previous value.
            _requestType = type;
            return _requestType.Equals(server_response.RECEIVE_PUSH_RESPONSE, StringComparison.OrdinalIgnoreCase) ||
                    _requestType.Equals(server_response.TAP_AUTH_RESPONSE, StringComparison.OrdinalIgnoreCase);
        }

        public object Execute(dynamic json, string username, spCommonPage sp, TablePartner partner, bool trace, string serverAppId)
        {
            object errorResponse;
            string authnUserReqId = string.Empty;
            bool authenticated = false;
            string token = string.Empty;
            IpAddressData ipAddressData = sp.GetIpAddressData();
            string ipAddress = ipAddressData.ToString();
            if (_requestType.Equals(server_response.RECEIVE_PUSH_RESPONSE, StringComparison.OrdinalIgnoreCase))
            {
                if (json["response"] != null)
                {
                    // Only the text "yes", in any case, counts as approval; any other value leaves
                    // authenticated false.
                    authenticated = json["response"].ToString().Equals("yes", StringComparison.OrdinalIgnoreCase);
                }else
                {
                    // A missing response is traced but not rejected, and processing continues as a
                    // denial.
                    WriteTraceRequestError(username, _requestType +
                                   ": Bad Request - No response. default = no", ipAddress, partner);
                }
                if (json["authnUserReqId"] != null)
                {
                    authnUserReqId = json["authnUserReqId"].ToString();
                }
                // A missing or empty id ends the request here, before any database work and before
                // the response trace.
                if (authnUserReqId.IsNullOrEmpty())
                {  
                    WriteTraceRequestError(username, _requestType +
                              ": Bad Request - authnUserReqId", ipAddress, partner);
                    errorResponse =
                        FormatError(_requestType, "authnUserReqId is missing in request",
                            SyleLioClassLib.Constants.AuditResultCode.DiagnosticTrace, trace);
                    return errorResponse;
                }
            }
            else
            {
                if (json["errorCode"] != null)
                {
                    // An errorCode of 0 means approval; any other number leaves authenticated
                    // false.
                    if ((int)json["errorCode"] == 0)
                    {
                        authenticated = true;
                    }          
                }
                else
                {
                    WriteTraceRequestError(username, _requestType +
                             ": Bad Request - errorCode missing", ipAddress, partner);
                }
                // The token is read only for tap responses, so push responses pass an empty token
                // to validation.
                if (json["token"] != null)
                {
                    token = json["token"].ToString();
                }
                if (json["appReqId"] != null)
                {
                    authnUserReqId = json["appReqId"].ToString();
                }
                if (authnUserReqId.IsNullOrEmpty())
                {   
                    WriteTraceRequestError(username, _requestType +
                            ": Bad Request - appReqId missing", ipAddress, partner);
                    errorResponse =
                        FormatError(_requestType, "appReqId is missing in request",
                            SyleLioClassLib.Constants.AuditResultCode.DiagnosticTrace, trace);
                    return errorResponse;
                }

            }
           
            try
            {
                string jsonStr = json.ToString();
                WriteTraceRequestJson(username, jsonStr, ipAddress, partner);
                // The finally block closes this connection on every path, including the early
                // return when authorization fails.
                Connection conn = new Connection();
                try
                {
                    if (conn.Connect(false))
                    {
                        conn.OpenConnection();
                        AuthServerApi authServerApi = new AuthServerApi
                        {
                            ApiRequestData = FormatJson(jsonStr),
                            IpAddressData = ipAddressData
                        };

                        // A null result means the partner lacks the push permissions; the reason
                        // is then in ErrorMsg and ErrorCode.
                        TablePartner tablePartner = authServerApi.IsApiRequestAuthorizedForMobile(conn, partner.Id,
                                                SyleLioClassLib.Extensions.ApiPermissionsExtensions.ImpliedPermissionsForPush,
                            SyleLioClassLib.Constants.AuditAction.PushAuthValidation,
                        partner.AuthServerLoginName,
                        partner.AuthServerLoginPassword);
                        if (tablePartner == null)
                        {
                            // This path returns before the response trace at the end, so only the
                            // request error is traced.
                            WriteTraceRequestError(username,
                                string.Format("{0}: Api Error={1} Code={2}", _requestType, authServerApi.ErrorMsg,
                                    authServerApi.ErrorCode), ipAddress, partner);
                            errorResponse =
                                FormatError(_requestType, authServerApi.ErrorMsg,
                                    SyleLioClassLib.Constants.AuditResultCode.Find(authServerApi.ErrorCode.Code), trace);
                            return errorResponse;
                        }

                        // A denial does not skip validation: the flag is passed in, so denied
                        // callbacks are validated the same way as approvals. Success gives the
                        // good response, and failure gives the API's error.
                        errorResponse =
                            (!authServerApi.ValidatePushMessageToken(conn, tablePartner, authnUserReqId, token,authenticated)
                                ?
                                FormatError(_requestType, authServerApi.ErrorMsg,
                                    SyleLioClassLib.Constants.AuditResultCode.Find(authServerApi.ErrorCode.Code), trace)
                                : FormatGoodResponse(_requestType));
                    }
                    else
                        errorResponse = FormatError(_requestType, conn.GetLastError(),
                            SyleLioClassLib.Constants.AuditResultCode.DiagnosticTrace, trace);
                }
                catch (Exception ex)
                {
                    // Exceptions inside the connection block become diagnostic error responses,
                    // and the connection is still closed.
                    errorResponse = FormatError(_requestType, ex.Message,
                        SyleLioClassLib.Constants.AuditResultCode.DiagnosticTrace, trace);
                }
                finally
                {
                    conn.CloseConnection();
                }
            }
            catch (Exception ex)
            {
                // Catches failures before the connection exists, such as in serializing or tracing
                // the request.
                errorResponse = FormatError(_requestType, ex.Message,
                    SyleLioClassLib.Constants.AuditResultCode.DiagnosticTrace, trace);
            }

            // The response object is serialized only for the trace; the caller receives the object
            // itself.
            WriteTraceResponseJson(username, JToken.FromObject(errorResponse).ToString(), ipAddress, partner);
            return errorResponse;
        }
    }
}

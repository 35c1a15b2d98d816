/*
 * Handles the delete-user API request. The target username is resolved from the request and an
 * optional removeRelated flag is parsed. The partner's login must then pass the control-panel
 * permission check before AuthServerApi deletes that user over the open connection. A missing
 * username is rejected before any tracing or database work. Failures at each later step are traced
 * as request errors with the DELETE_USER prefix and returned as FormatError objects, and the
 * connection is closed in a finally block once it has been created.
 */
namespace VelraVio.server.ApiActions
{
    using VelraVio;
    using VelraVio.Fido;
    using Newtonsoft.Json.Linq;
    using System;
    using SyleLioClassLib;
    using SyleLioClassLib.Constants;
    using SyleLioClassLib.Database;
    using SyleLioClassLib.Enums;
    using SyleLioClassLib.Models;
    using SyleLioClassLib.Extensions;
    using Newtonsoft.Json;

    public class DeleteUser : ApiAction, IApiAction
    {
        public bool Applies(string type)
        {
            return type.Equals(server_response.DELETE_USER, StringComparison.OrdinalIgnoreCase);
        }

        public object Execute(dynamic json, string username, spCommonPage sp, TablePartner partner, bool trace, string serverAppId = null)
        {
            object responseObject;

            var removeRelated = false;
            // The caller's username is replaced by what GetUsername returns for this request, so
            // the emptiness check below applies to that result.
            username = GetUsername(json, username);
            IpAddressData ipAddressData = sp.GetIpAddressData();
            var remoteIp = ipAddressData.ToString();
            var apiEnum = ApiPermissionsEnum.Fido_Control_Panel;
            string jsonString;

            // The request is rejected with DiagnosticTrace before it is traced or a connection is
            // made; this error trace is the only log entry for this case.
            if (username.IsNullOrEmpty())
            {
                responseObject = FormatError(server_response.DELETE_USER, "user name is missing in request",
                    AuditResultCode.DiagnosticTrace, trace);
                WriteTraceRequestError(username, server_response.DELETE_USER + ": Bad Request - No Username", remoteIp, partner);
                return responseObject;
            }

            // removeRelated becomes true only for the text TRUE, 1 or YES in any case. For
            // example, "yes" turns it on, while "false", "0", "on", an empty value or an absent
            // key leave it false.
            if (json["removeRelated"] != null)
            {
                string rr = json["removeRelated"].ToString();
                if (!rr.IsNullOrEmpty())
                {
                    if (rr.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || rr.Equals("1", StringComparison.OrdinalIgnoreCase) ||
                        rr.Equals("YES", StringComparison.OrdinalIgnoreCase))
                        removeRelated = true;
                }
            }

            try
            {
                jsonString = json.ToString();

                ApiAction.WriteTraceRequestJson(username, jsonString, remoteIp, partner);

                var connection1 = new Connection();
                try
                {
                    // On connect failure, the last connection error is both traced and returned as
                    // a DiagnosticTrace error, and authorization is skipped.
                    if (!connection1.Connect(false))
                    {
                        ApiAction.WriteTraceRequestError(username, server_response.DELETE_USER + ": Error: " + connection1.GetLastError(), remoteIp, partner);
                        responseObject = FormatError(server_response.DELETE_USER, connection1.GetLastError(), AuditResultCode.DiagnosticTrace, trace);
                    }
                    else
                    {
                        connection1.OpenConnection();

                        var api = new AuthServerApi()
                        {
                            ApiRequestData = ApiAction.FormatJson(jsonString),
                            IpAddressData = ipAddressData
                        };

                        // Only the Fido_Control_Panel permission is required here, audited as
                        // DeleteUser; a null result means the request was not authorized.
                        var match = api.IsApiRequestAuthorized(connection1, partner.AuthServerLoginName, partner.AuthServerLoginPassword, apiEnum,
                                                                AuditAction.DeleteUser);
                        if (match == null)
                        {
                            ApiAction.WriteTraceRequestError(username,
                                string.Format("{0}: Api Error={1} Code={2}", server_response.DELETE_USER, api.ErrorMsg, api.ErrorCode), remoteIp, partner);
                            responseObject = FormatError(server_response.DELETE_USER,
                                                         api.ErrorMsg,
                                                         AuditResultCode.Find(api.ErrorCode.Code),
                                                         trace);
                            // This early return still closes the connection through the finally
                            // block, but it skips the response trace at the end of the method.
                            return responseObject;
                        }
                        else
                        {
                            // The deletion runs on the same open connection and receives the
                            // authorized match, the resolved username and removeRelated; a false
                            // result leaves the reason in api.ErrorMsg and api.ErrorCode.
                            bool ret = api.DeleteUser(connection1, match, username, removeRelated);
                            if (!ret)
                                ApiAction.WriteTraceRequestError(username, string.Format("{0}: Api Error={1} Code={2}", server_response.DELETE_USER, api.ErrorMsg, api.ErrorCode), remoteIp, partner);
                            // Success is built by FormatGoodResponse; a failure maps the API error
                            // code through AuditResultCode.Find.
                            responseObject = ret ? (object)FormatGoodResponse(server_response.DELETE_USER)
                                              : (object)FormatError(server_response.DELETE_USER,
                                                                    api.ErrorMsg,
                                                                    AuditResultCode.Find(api.ErrorCode.Code),
                                                                    trace);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Exceptions raised once the connection exists become DiagnosticTrace errors,
                    // and the finally block still closes the connection.
                    ApiAction.WriteTraceRequestError(username, server_response.DELETE_USER + ": Error: " + e.Message, remoteIp, partner);
                    responseObject = FormatError(server_response.DELETE_USER, e.Message, AuditResultCode.DiagnosticTrace, trace);
                }
                finally
                {
                    connection1.CloseConnection();
                }
            }
            catch (Exception e)
            {
                // Catches failures before the inner try, such as rendering or tracing the request
                // JSON or creating the connection.
                ApiAction.WriteTraceRequestError(username, server_response.DELETE_USER + ": Error: " + e.Message, remoteIp, partner);
                responseObject = FormatError(server_response.DELETE_USER, e.Message, AuditResultCode.DiagnosticTrace, trace);
            }

            // This final response trace is reached on every path except the empty-username and
            // authorization-failure returns above.
            ApiAction.WriteTraceResponseJson(username, ((JObject)JToken.FromObject(responseObject)).ToString(), remoteIp, partner);
            return responseObject;
        }
    }
}

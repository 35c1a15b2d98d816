/*
 * Handles the delete-stale-keys API request. Applies selects this action by request type. Execute
 * traces the request, connects to the database, checks the partner's auth-server login against a
 * permission mask, and then asks AuthServerApi to delete stale keys for the authorized match.
 * Every outcome comes back as a server_response or a FormatError object rather than as an
 * exception, and the connection is closed in a finally block once it has been created.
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

    public class DeleteStaleKeys : ApiAction, IApiAction
    {
        public bool Applies(string type)
        {
            // The comparison ignores case, so any casing of the DELETE_STALE_KEYS name selects
            // this action.
            return type.Equals(server_response.DELETE_STALE_KEYS, StringComparison.OrdinalIgnoreCase);
        }

        public object Execute(dynamic json, string username, spCommonPage sp, TablePartner partner, bool trace, string serverAppId = null)
        {
            object responseObject;
            // The flags are OR-ed into one mask and handed to the authorization check along with
            // the DeleteStaleKeys audit action.
            var apiEnum = ApiPermissionsEnum.Fido_Registration |
                          ApiPermissionsEnum.Fido_Authentication |
                          ApiPermissionsEnum.Fido_Transaction |
                          ApiPermissionsEnum.Event_Logs;
            IpAddressData ipAddressData = sp.GetIpAddressData();
            var remoteIp = ipAddressData.ToString();

            try
            {
                string jsonString = json.ToString();

                // The request is traced before the database is touched, so it is logged even when
                // connecting fails.
                ApiAction.WriteTraceRequestJson(username, jsonString, remoteIp, partner);

                var connection = new Connection();
                try
                {
                    // A failed connect yields a DiagnosticTrace error carrying the connection's
                    // last error text, and no authorization is attempted.
                    if (!connection.Connect(false))
                    {
                        ApiAction.WriteTraceResponseJson(username, "Error: " + connection.GetLastError(), remoteIp, partner);
                        responseObject = FormatError(server_response.DELETE_STALE_KEYS, connection.GetLastError(), AuditResultCode.DiagnosticTrace, trace);
                    }
                    else
                    {
                        connection.OpenConnection();

                        var api = new AuthServerApi()
                        {
                            ApiRequestData = ApiAction.FormatJson(jsonString),
                            IpAddressData = ipAddressData
                        };

                        // A null result means the request was not authorized; otherwise the
                        // match's Id is what the deletion below works on.
                        var match = api.IsApiRequestAuthorized(connection, partner.AuthServerLoginName, partner.AuthServerLoginPassword, apiEnum,
                                                               AuditAction.DeleteStaleKeys);
                        if (match == null)
                        {
                            ApiAction.WriteTraceResponseJson(username,
                                string.Format("Api Error={0} Code={1}", api.ErrorMsg, api.ErrorCode), remoteIp, partner);
                            responseObject = FormatError(server_response.DELETE_STALE_KEYS,
                                                         api.ErrorMsg,
                                                         AuditResultCode.Find(api.ErrorCode.Code),
                                                         trace);
                            // Returning here still runs the finally block, so the connection
                            // closes, but the response trace at the end of the method is skipped.
                            return responseObject;
                        }
                        else
                        {
                            bool ret = api.DeleteStaleKeys(match.Id);
                            if (!ret)
                                ApiAction.WriteTraceResponseJson(username, string.Format("Api Error={0} Code={1}", api.ErrorMsg, api.ErrorCode), remoteIp, partner);
                            // Both branches are cast to object so the conditional has one type; on
                            // failure the API's error code is mapped through AuditResultCode.Find.
                            responseObject = ret ?
                                (object)new server_response(server_response.DELETE_STALE_KEYS) :
                                (object)FormatError(server_response.DELETE_STALE_KEYS,
                                                    api.ErrorMsg,
                                                    AuditResultCode.Find(api.ErrorCode.Code),
                                                    trace);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Exceptions raised after the connection exists become DiagnosticTrace errors,
                    // and the finally below still closes the connection.
                    ApiAction.WriteTraceResponseJson(username, "Error: " + e.Message, remoteIp, partner);
                    responseObject = FormatError(server_response.DELETE_STALE_KEYS, e.Message, AuditResultCode.DiagnosticTrace, trace);
                }
                finally
                {
                    connection.CloseConnection();
                }
            }
            catch (Exception e)
            {
                // Catches failures before the inner try, such as rendering or tracing the request
                // JSON or constructing the connection.
                ApiAction.WriteTraceResponseJson(username, "Error: " + e.Message, remoteIp, partner);
                responseObject = FormatError(server_response.DELETE_STALE_KEYS, e.Message, AuditResultCode.DiagnosticTrace, trace);
            }

            // The response goes through JToken and is cast to JObject, so whatever object was
            // built must serialize to a JSON object.
            ApiAction.WriteTraceResponseJson(username, ((JObject)JToken.FromObject(responseObject)).ToString(), remoteIp, partner);
            return responseObject;
        }
    }
}

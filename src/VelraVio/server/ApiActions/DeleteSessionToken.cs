/*
 * Handles a request to end a session token. It reads the token from "sessionToken", checks the
 * partner's auth-server login over a database connection, and then expires the token or, when
 * "isFullDeletion" is true, deletes it. Each outcome becomes either a good response or an error
 * object built by FormatError. Except for the two early returns, the response is written to the
 * trace as JSON before it is returned.
 */
using System;
using VelraVio.Fido;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Models;
using Newtonsoft.Json.Linq;
using SyleLioClassLib;

namespace VelraVio.server.ApiActions
{
    public class DeleteSessionToken : ApiAction, IApiAction
    {
        /// <summary>
        /// Matches only when the request type is exactly the DELETE_SESSION_TOKEN constant, using
        /// an ordinal, case-sensitive comparison; a null type throws.
        /// </summary>
        public bool Applies(string type)
        {
            return type.Equals(server_response.DELETE_SESSION_TOKEN);
        }

        public object Execute(dynamic json, string username, spCommonPage sp,
            TablePartner partner, bool trace, string serverAppId)
        {
            username = GetUsername(json, username);

            object respObj;
            string apiRequestId;

            IpAddressData ipAddressData = sp.GetIpAddressData();
            string ip = ipAddressData.ToString();

            // Without a token, nothing is traced and no connection is opened; the error object is
            // returned at once.
            if (json["sessionToken"] != null)
            {
                // The token serves both as the request id in the trace records and as the token
                // that is later expired or deleted.
                apiRequestId = json["sessionToken"].ToString();
            }
            else
            {
                respObj = FormatError(server_response.DELETE_SESSION_TOKEN,
                    "sessionToken is missing in request", AuditResultCode.DiagnosticTrace,
                    trace);
                return respObj;
            }

            // bool.TryParse ignores case and gives false on failure, so "True" selects deletion,
            // while "yes" or "1" falls back to expiry.
            bool isFullDeletion = false;
            if (json["isFullDeletion"] != null)
            {
                bool.TryParse(json["isFullDeletion"].ToString(), out isFullDeletion);
            }

            // This outer try catches failures that happen before the inner try, such as writing
            // the request trace or constructing the Connection.
            try
            {
                string apiRequestData = json.ToString();
                WriteTraceRequestJson(apiRequestId, apiRequestData, ip, partner);

                Connection conn = new Connection();
                try
                {
                    if (conn.Connect(false))
                    {
                        conn.OpenConnection();

                        AuthServerApi authServerApi = new AuthServerApi
                        {
                            ApiRequestData = FormatJson(apiRequestData),
                            IpAddressData = ipAddressData
                        };

                        // A null partner means the request is not authorized; the reason is left
                        // in ErrorMsg and ErrorCode.
                        TablePartner authPartner =
                            authServerApi.IsApiRequestAuthorized(conn,
                                partner.AuthServerLoginName, partner.AuthServerLoginPassword,
                                ApiPermissionsEnum.Everything, AuditAction.ExpireSessionToken);

                        if (authPartner == null)
                        {
                            WriteTraceRequestError(username,
                                string.Format("{0}: Api Error={1} Code={2}",
                                    server_response.DELETE_SESSION_TOKEN,
                                    authServerApi.ErrorMsg,
                                    authServerApi.ErrorCode), ip, partner);
                            // This early return still passes through the finally block, so the
                            // connection is closed, but the response is never traced.
                            return FormatError(server_response.DELETE_SESSION_TOKEN,
                                authServerApi.ErrorMsg,
                                AuditResultCode.Find(authServerApi.ErrorCode.Code), trace);
                        }

                        // Deletes or expires token, true means success
                        bool success = !isFullDeletion ?
                            authServerApi.ExpireTokenSession(conn, authPartner, username,
                                apiRequestId, authServerApi.IpAddressData.ToString()) :
                            authServerApi.DeleteTokenSession(conn, authPartner, username, apiRequestId);

                        // A failed expiry or deletion is traced here, and the same ErrorMsg and
                        // code are then used to build the error response.
                        if (!success)
                        {
                            WriteTraceRequestError(username,
                                string.Format("{0}: Api Error={1} Code={2}",
                                    server_response.DELETE_SESSION_TOKEN,
                                    authServerApi.ErrorMsg,
                                    authServerApi.ErrorCode), ip, partner);
                        }

                        respObj = success ?
                            FormatGoodResponse(server_response.DELETE_SESSION_TOKEN) :
                            FormatError(server_response.DELETE_SESSION_TOKEN,
                                authServerApi.ErrorMsg,
                                AuditResultCode.Find(authServerApi.ErrorCode.Code), trace);
                    }
                    else
                    {
                        // GetLastError is called separately for the trace and for the response.
                        WriteTraceRequestError(username, server_response.DELETE_SESSION_TOKEN +
                            ": Error: " + conn.GetLastError(), ip, partner);
                        respObj = FormatError(server_response.DELETE_SESSION_TOKEN,
                            conn.GetLastError(), AuditResultCode.DiagnosticTrace, trace);
                    }
                }
                catch (Exception ex)
                {
                    WriteTraceRequestError(username, server_response.DELETE_SESSION_TOKEN +
                        ": Error: " + ex.Message, ip, partner);

                    respObj = FormatError(server_response.DELETE_SESSION_TOKEN,
                            ex.Message, AuditResultCode.DiagnosticTrace, trace);
                }
                finally
                {
                    // This runs on every path out of the inner try, including the unauthorized
                    // return and a failed Connect.
                    conn.CloseConnection();
                }
            }
            catch (Exception ex)
            {
                WriteTraceRequestError(username, server_response.DELETE_SESSION_TOKEN +
                    ": Error: " + ex.Message, ip, partner);

                respObj = FormatError(server_response.DELETE_SESSION_TOKEN,
                        ex.Message, AuditResultCode.DiagnosticTrace, trace);
            }

            // The response is traced under the username, while the request trace used the token as
            // its id.
            WriteTraceResponseJson(username, JObject.FromObject(respObj).ToString(), ip, partner);
            return respObj;
        }
    }
}

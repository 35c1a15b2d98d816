/*
 * Handles the pre-enrollment request. It resolves the username and checks that the calling partner
 * may enroll. It then asks AuthServerApi to start an enrollment for the user and builds a
 * PreEnrollmentResponse from the new challenge and session id plus any entries returned in sid.
 * Applies selects the action by request type, and Execute does the work over a database Connection
 * opened per call and closed in a finally block, so early returns inside it still release the
 * connection. Failures become FormatError results.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using VelraVio.server.Models;
using SyleLioClassLib.Constants;
using SyleLioClassLib;
using SyleLioClassLib.Models;
using SyleLioClassLib.Database;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Enums;

namespace VelraVio.server.ApiActions
{
    public class PreEnrollment : ApiAction, IApiAction
    {
        /// <summary>
        /// Matching ignores letter casing; type must be non-null because Equals is called on it.
        /// </summary>
        public bool Applies(string type)
        {
            return type.Equals(VelraVio.Fido.server_response.PRE_ENROLL, StringComparison.OrdinalIgnoreCase);
        }

        public object Execute(object json, string username, spCommonPage sp, TablePartner partner, bool trace, string serverAppId)
        {
            // The request body and incoming username go through GetUsername, and every later step,
            // including the empty check, uses only its result.
            username = GetUsername((dynamic)json, username);
            object apiResponse;
            IpAddressData ipAddressData = sp.GetIpAddressData();
            string ipAddress = ipAddressData.ToString();

            // An empty name returns before any database work; this path writes a trace error but
            // no response trace.
            if (username.IsNullOrEmpty())
            {
                apiResponse = FormatError(VelraVio.Fido.server_response.PRE_ENROLL, "user name is missing in request", AuditResultCode.DiagnosticTrace, trace);
                WriteTraceRequestError(username, string.Format("{0}: Bad Request - No Username", VelraVio.Fido.server_response.PRE_ENROLL), ipAddress, partner);
                return apiResponse;
            }

            // The outer try catches failures before the connection exists, such as turning the
            // request into a string or writing the request trace.
            try
            {
                string jsonString = (string)((dynamic)json).ToString();

                WriteTraceRequestJson(username, jsonString, ipAddress, partner);

                Connection conn = new Connection();
                try
                {
                    // Connect must succeed before OpenConnection is called; a false result logs
                    // conn.GetLastError to the trace but sends the caller only the generic text
                    // "error".
                    if (conn.Connect(false))
                    {
                        conn.OpenConnection();
                        AuthServerApi authApi = new AuthServerApi { ApiRequestData = FormatJson(jsonString), IpAddressData = ipAddressData };

                        // A null permission means the partner's auth-server login is refused; the
                        // return inside try still runs the finally that closes the connection, but
                        // it skips the response trace at the end.
                        TablePartner permission = authApi.IsApiRequestAuthorized(conn, partner.AuthServerLoginName, partner.AuthServerLoginPassword, ApiPermissionsEnum.EnrollAppFido2, AuditAction.EnrollAppFido2);
                        if (permission == null)
                        {
                            WriteTraceRequestError(username, string.Format("{0}: Api Error={1} Code={2}", VelraVio.Fido.server_response.PRE_ENROLL, authApi.ErrorMsg, authApi.ErrorCode), ipAddress, partner);
                            return FormatError(VelraVio.Fido.server_response.PRE_ENROLL, authApi.ErrorMsg, AuditResultCode.Find(authApi.ErrorCode.Code), trace);
                        }

                        // sid is passed by ref, so EnrollAppU2FInit may replace the list or set it
                        // to null; the null check below covers that case.
                        List<TableDeviceFIDOApp> sid = new List<TableDeviceFIDOApp>();
                        TableDeviceFIDOApp appId = authApi.EnrollAppU2FInit(conn, permission, GetRealUserName(conn, username), serverAppId, ref sid);
                        if (appId != null)
                        {
                            if (sid != null)
                            {
                                // Each record in sid becomes one SignDataResponse in the same
                                // order, carrying its own Version; the last three arguments are
                                // null here, whereas PreSign fills them with Id, LastUpdateDate
                                // and State.
                                SignDataResponse[] array = new SignDataResponse[sid.Count];
                                int index = 0;
                                foreach (TableDeviceFIDOApp app in sid)
                                {
                                    array[index] = new SignDataResponse(app.ChallengeHashB64, app.AppIdFriendlyName, app.SessionIdB64, app.KeyHandleB64, app.UserDefinedName, app.SupportedTransports, app.Version, null, null, null);
                                    index += 1;
                                }

                                // The response pairs the new challenge and session id with
                                // serverAppId and the fixed label "U2F_V2"; an empty sid gives an
                                // empty array, while a null sid gives null in its place.
                                apiResponse = new PreEnrollmentResponse(appId.ChallengeHashB64, serverAppId, appId.SessionIdB64, "U2F_V2", array);
                            }
                            else
                            {
                                apiResponse = new PreEnrollmentResponse(appId.ChallengeHashB64, serverAppId, appId.SessionIdB64, "U2F_V2", null);
                            }
                            // The new session id is kept in the session under "enroll_sessionId";
                            // any code reading it must use the same key name.
                            sp.Session["enroll_sessionId"] = appId.SessionIdB64;
                        }
                        else
                        {
                            // A null appId means the enrollment start failed; the API message and
                            // code are returned without a trace error line, unlike the
                            // refused-permission path.
                            apiResponse = FormatError(VelraVio.Fido.server_response.PRE_ENROLL, authApi.ErrorMsg, AuditResultCode.Find(authApi.ErrorCode.Code), trace);
                        }
                    }
                    else
                    {
                        WriteTraceRequestError(username, string.Format("{0}: Database Error: {1}", VelraVio.Fido.server_response.PRE_ENROLL, conn.GetLastError()), ipAddress, partner);
                        apiResponse = FormatError(VelraVio.Fido.server_response.PRE_ENROLL, "error", AuditResultCode.DiagnosticTrace, trace);
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions after the connection is created keep ex.Message only in the trace
                    // and return the generic text "error".
                    WriteTraceRequestError(username, string.Format("{0}: Database Error: {1}", VelraVio.Fido.server_response.PRE_ENROLL, ex.Message), ipAddress, partner);
                    apiResponse = FormatError(VelraVio.Fido.server_response.PRE_ENROLL, "error", AuditResultCode.DiagnosticTrace, trace);
                }
                finally
                {
                    conn.CloseConnection();
                }
            }
            catch (Exception ex)
            {
                WriteTraceRequestError(username, string.Format("{0}: Database Error: {1}", VelraVio.Fido.server_response.PRE_ENROLL, ex.Message), ipAddress, partner);
                apiResponse = FormatError(VelraVio.Fido.server_response.PRE_ENROLL, "error", AuditResultCode.DiagnosticTrace, trace);
            }

            // apiResponse is set on every branch above that does not return, so it is assigned
            // when this line runs.
            WriteTraceResponseJson(username, JObject.FromObject(apiResponse).ToString(), ipAddress, partner);
            return apiResponse;
        }

    }
}

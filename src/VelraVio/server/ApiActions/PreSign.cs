/*
 * Handles the pre-sign request. It resolves the username and an optional "psn" value, checks that
 * the partner may authenticate, and asks AuthServerApi for the user's registered app entries. It
 * returns one SignDataResponse per entry inside a PreSignResponse and stores in the session a map
 * from each key handle to its session id. Applies selects the action by type, and Execute works
 * over a per-call Connection closed in finally. Unlike PreEnrollment, connection errors and
 * exception messages are passed back to the caller.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using SyleLioClassLib.Constants;
using VelraVio.server.Models;
using SyleLioClassLib;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Database;
using SyleLioClassLib.Models;
using SyleLioClassLib.Extensions;

namespace VelraVio.server.ApiActions
{
    public class PreSign : ApiAction, IApiAction
    {
        /// <summary>
        /// Matching ignores letter casing; type must be non-null because Equals is called on it.
        /// </summary>
        public bool Applies(string type)
        {
            return type.Equals(VelraVio.Fido.server_response.PRE_SIGN, StringComparison.OrdinalIgnoreCase);
        }

        public object Execute(object json, string username, spCommonPage sp, TablePartner partner, bool trace, string serverAppId)
        {
            object apiResponse;
            // Filled while walking the returned entries and stored in the session afterwards,
            // mapping key handle to session id.
            Dictionary<string, string> keyHandleSessIdDict = new Dictionary<string, string>();
            username = GetUsername((dynamic)json, username);

            // A missing name returns at once with no trace of any kind, neither an error nor a
            // response.
            if (username.IsNullOrEmpty())
            {
                apiResponse = FormatError(VelraVio.Fido.server_response.PRE_SIGN, "user name missing in request", AuditResultCode.DiagnosticTrace, trace);
                return apiResponse;
            }

            IpAddressData ipAddressData = sp.GetIpAddressData();
            string ipAddress = ipAddressData.ToString();

            // upn stays empty when the request has no "psn" field; when present its text is
            // trimmed, so " x " becomes "x".
            string upn = string.Empty;
            if (((dynamic)json)["psn"] != null)
            {
                upn = ((string)((dynamic)json)["psn"].ToString()).Trim();
            }

            try
            {
                string jsonString = (string)((dynamic)json).ToString();

                WriteTraceRequestJson(username, jsonString, ipAddress, partner);

                Connection conn = new Connection();
                try
                {
                    if (conn.Connect(false))
                    {
                        conn.OpenConnection();
                        AuthServerApi authApi = new AuthServerApi { ApiRequestData = FormatJson(jsonString), IpAddressData = ipAddressData };
                        // The permission checked here is for authentication. A refusal returns
                        // inside try, so the finally still closes the connection, but the response
                        // trace is skipped.
                        TablePartner permission = authApi.IsApiRequestAuthorized(conn, partner.AuthServerLoginName, partner.AuthServerLoginPassword, ApiPermissionsEnum.AuthenticateFido2, AuditAction.ValidateAppFido2);
                        if (permission == null)
                        {
                            WriteTraceRequestError(username, string.Format("{0}: Api Error={1} Code={2}", VelraVio.Fido.server_response.PRE_SIGN, authApi.ErrorMsg, authApi.ErrorCode), ipAddress, partner);
                            return FormatError(VelraVio.Fido.server_response.PRE_SIGN, authApi.ErrorMsg, AuditResultCode.Find(authApi.ErrorCode.Code), trace);
                        }

                        // serverAppId comes before the resolved user name here, the reverse of the
                        // order used in the enrollment call.
                        List<TableDeviceFIDOApp> listAppId = authApi.ValidateAppU2FInit(conn, permission, serverAppId, GetRealUserName(conn, username), upn);
                        if (listAppId != null)
                        {
                            SignDataResponse[] dataResp = new SignDataResponse[listAppId.Count];
                            int index = 0;
                            foreach (TableDeviceFIDOApp app in listAppId)
                            {
                                // Each entry is sent with the fixed label "U2F_V2" rather than its
                                // own Version, plus its Id, LastUpdateDate and State.
                                dataResp[index] = new SignDataResponse(app.ChallengeHashB64, app.AppIdFriendlyName, app.SessionIdB64, app.KeyHandleB64, app.UserDefinedName, app.SupportedTransports, "U2F_V2", app.Id, app.LastUpdateDate, app.State);

                                // Empty key handles are left out of the map, and for a repeated
                                // key handle the first session id wins: handles A and A with
                                // sessions s1 and s2 give A mapped to s1.
                                if ((!app.KeyHandleB64.IsNullOrEmpty()) && (!keyHandleSessIdDict.ContainsKey(app.KeyHandleB64)))
                                {
                                    keyHandleSessIdDict.Add(app.KeyHandleB64, app.SessionIdB64);
                                }

                                index += 1;
                            }

                            // The map is stored even when empty, replacing any earlier value under
                            // "sign_sessionId_dict".
                            sp.Session["sign_sessionId_dict"] = keyHandleSessIdDict;

                            apiResponse = new PreSignResponse(dataResp);
                        }
                        else
                        {
                            // A null list means the lookup failed; the API message and code are
                            // both traced and returned.
                            WriteTraceRequestError(username, string.Format("{0}: Api Error={1} Code={2}", VelraVio.Fido.server_response.PRE_SIGN, authApi.ErrorMsg, authApi.ErrorCode), ipAddress, partner);
                            apiResponse = FormatError(VelraVio.Fido.server_response.PRE_SIGN, authApi.ErrorMsg, AuditResultCode.Find(authApi.ErrorCode.Code), trace);
                        }
                    }
                    else
                    {
                        // A failed Connect returns conn.GetLastError text to the caller directly
                        // and writes no trace error.
                        apiResponse = FormatError(VelraVio.Fido.server_response.PRE_SIGN, conn.GetLastError(), AuditResultCode.DiagnosticTrace, trace);
                    }
                }
                catch (Exception ex)
                {
                    WriteTraceRequestError(username, VelraVio.Fido.server_response.PRE_SIGN + ": Error: " + ex.Message, ipAddress, partner);
                    // ex.Message goes into the response as well as the trace.
                    apiResponse = FormatError(VelraVio.Fido.server_response.PRE_SIGN, ex.Message, AuditResultCode.DiagnosticTrace, trace);
                }
                finally
                {
                    conn.CloseConnection();
                }
            }
            catch (Exception ex)
            {
                WriteTraceRequestError(username, VelraVio.Fido.server_response.PRE_SIGN + ": Error: " + ex.Message, ipAddress, partner);
                apiResponse = FormatError(VelraVio.Fido.server_response.PRE_SIGN, ex.Message, AuditResultCode.DiagnosticTrace, trace);
            }

            // Every branch above that does not return sets apiResponse before this line.
            WriteTraceResponseJson(username, JObject.FromObject(apiResponse).ToString(), ipAddress, partner);

            return apiResponse;
        }
    }
}

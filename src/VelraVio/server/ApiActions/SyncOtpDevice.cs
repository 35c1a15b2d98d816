/*
 * Resynchronizes a user's OTP token device through the auth server API. Execute requires username,
 * otp1, otp2 and psn in the request. It traces the request JSON and opens a database connection.
 * It then authorizes the calling partner for the resync permission and asks AuthServerApi to
 * resync the device. Validation failures and authorization failures return at once. Every other
 * outcome, whether success, connection failure or exception, is stored in response, traced as JSON
 * and then returned.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SyleLioClassLib;
using SyleLioClassLib.Database;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Models;
using SyleLioClassLib.Extensions;
using VelraVio.Fido;

namespace VelraVio.server.ApiActions
{
    public class SyncOtpDevice : ApiAction, IApiAction
    {
        /// <summary>
        /// Matches the request type without regard to case, so a lowercase form of SYNC_OTP_DEVICE
        /// also selects this action.
        /// </summary>
        public bool Applies(string type)
        {
            return type.Equals(server_response.SYNC_OTP_DEVICE, StringComparison.OrdinalIgnoreCase);
        }

        public object Execute(dynamic json, string username, spCommonPage sp, TablePartner partner, bool trace, string serverAppId)
        {
            username = GetUsername(json, username);
            string otp1;
            string otp2;
            string psn;
            // The IP data is read once. Its string form is reused in every trace call, and the
            // object itself goes to the API for authorization.
            IpAddressData ipData = sp.GetIpAddressData();
            string ipstring = ipData.ToString();
            // The fields are checked in this order: username, otp1, otp2, psn. The first one
            // missing ends the request with a DiagnosticTrace error naming that field, and no
            // response trace is written.
            if (username.IsNullOrEmpty())
            {
                var err = FormatError(server_response.SYNC_OTP_DEVICE, "user name is missing in request", AuditResultCode.DiagnosticTrace, trace);
                ApiAction.WriteTraceRequestError(username, server_response.SYNC_OTP_DEVICE + ": Bad Request - No Username/psn", ipstring, partner);
                return err;
            }
            else if (json["otp1"] != null)
            {
                otp1 = json["otp1"].ToString();
            }
            else
            {
                var err = FormatError(server_response.SYNC_OTP_DEVICE, "OTP1 is missing in request", AuditResultCode.DiagnosticTrace, trace);
                ApiAction.WriteTraceRequestError(username, server_response.SYNC_OTP_DEVICE + ": Bad Request - No Username/psn", ipstring, partner);
                return err;
            }
            if (json["otp2"] != null)
            {
                otp2 = json["otp2"].ToString();
            }
            else
            {
                var err = FormatError(server_response.SYNC_OTP_DEVICE, "OTP2 is missing in request", AuditResultCode.DiagnosticTrace, trace);
                ApiAction.WriteTraceRequestError(username, server_response.SYNC_OTP_DEVICE + ": Bad Request - No Username/psn", ipstring, partner);
                return err;
            }
            if (json["psn"] != null)
            {
                psn = json["psn"].ToString();
            }
            else
            {
                var err = FormatError(server_response.SYNC_OTP_DEVICE, "psn is missing in request", AuditResultCode.DiagnosticTrace, trace);
                ApiAction.WriteTraceRequestError(username, server_response.SYNC_OTP_DEVICE + ": Bad Request - No Username/psn", ipstring, partner);
                return err;
            }

            //
            // execute api action
            //
            dynamic response;
            // The outer try covers failures before the connection's own try starts, such as
            // converting the request to a string, writing its trace, or creating the Connection.
            try
            {
                string request_json = json.ToString();
                ApiAction.WriteTraceRequestJson(username, request_json, ipstring, partner);

                Connection con = new Connection();
                try
                {
                    // When Connect returns false, the error reported to the caller is the
                    // connection's GetLastError text.
                    if (con.Connect(false))
                    {
                        con.OpenConnection();
                        //
                        // check authorization
                        //
                        AuthServerApi api = new AuthServerApi
                        {
                            ApiRequestData = ApiAction.FormatJson(request_json),
                            IpAddressData = ipData
                        };
                        // Authorization uses the partner's stored auth server login and password,
                        // not anything from the request. It requires the ApiReSyncOtpDevices
                        // permission and is recorded under the ReSyncDevice audit action. A null
                        // result means the request is refused.
                        TablePartner authorizedPartner = api.IsApiRequestAuthorized(con, partner.AuthServerLoginName, partner.AuthServerLoginPassword, ApiPermissionsEnum.ApiReSyncOtpDevices, AuditAction.ReSyncDevice);
                        if (authorizedPartner == null)
                        {
                            ApiAction.WriteTraceRequestError(username, string.Format("{0}: Api Error={1} Code={2}", server_response.SYNC_OTP_DEVICE, api.ErrorMsg, api.ErrorCode), ipstring, partner);
                            // This early return skips the response trace. The finally block below
                            // still closes the connection.
                            return FormatError(server_response.SYNC_OTP_DEVICE, api.ErrorMsg, AuditResultCode.Find(api.ErrorCode.Code), trace);
                        }
                        //
                        // Re Sync OTP Token Device 
                        //
                        bool status = api.ReSyncTokenDevice(con, authorizedPartner, username, otp1, otp2, psn);

                        // On failure the api's ErrorMsg and ErrorCode are traced here. The same
                        // values then build the returned error, with the code mapped through
                        // AuditResultCode.Find.
                        if (!status)
                        {
                            ApiAction.WriteTraceRequestError(username, string.Format("{0}: Api Error={1} Code={2}", server_response.SYNC_OTP_DEVICE, api.ErrorMsg, api.ErrorCode), ipstring, partner);
                        }

                        response = status ? ApiAction.FormatGoodResponse(server_response.SYNC_OTP_DEVICE) : FormatError(server_response.SYNC_OTP_DEVICE, api.ErrorMsg, AuditResultCode.Find(api.ErrorCode.Code), trace);
                    }
                    else
                    {
                        ApiAction.WriteTraceRequestError(username, server_response.SYNC_OTP_DEVICE + ": Error: " + con.GetLastError(), ipstring, partner);
                        response = FormatError(server_response.SYNC_OTP_DEVICE, con.GetLastError(), AuditResultCode.DiagnosticTrace, trace);
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions from authorization or resync become DiagnosticTrace errors
                    // carrying the exception message, so the caller gets an error response instead
                    // of a thrown exception.
                    ApiAction.WriteTraceRequestError(username, server_response.SYNC_OTP_DEVICE + ": Error: " + ex.Message, ipstring, partner);
                    response = FormatError(server_response.SYNC_OTP_DEVICE, ex.Message, AuditResultCode.DiagnosticTrace, trace);
                }
                finally
                {
                    // Runs on every path once the connection object exists, including a failed
                    // Connect and the early authorization return.
                    con.CloseConnection();
                }
            }
            catch (Exception ex)
            {
                ApiAction.WriteTraceRequestError(username, server_response.SYNC_OTP_DEVICE + ": Error: " + ex.Message, ipstring, partner);
                response = FormatError(server_response.SYNC_OTP_DEVICE, ex.Message, AuditResultCode.DiagnosticTrace, trace);
            }

            //
            // done, write response
            //
            string response_json = ((JObject)JToken.FromObject(response)).ToString();
            // The response is converted to JSON only for the trace. The response object itself is
            // what the caller receives.
            ApiAction.WriteTraceResponseJson(username, response_json, ipstring, partner);
            return response;
        }
    }
}

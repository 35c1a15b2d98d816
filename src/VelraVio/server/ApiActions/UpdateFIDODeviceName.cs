/*
 * Renames a user's FIDO device through the auth server API. It reads deviceId and an optional
 * userDefinedName from the request JSON and traces the request. It then opens a database
 * connection and checks the partner's auth server login for the security provider, user data and
 * FIDO data permissions. Only after that does it ask the auth server to store the new name. Every
 * outcome becomes a server_response, with failures built by FormatError. The final response is
 * traced at the end, except on the early returns.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VelraVio.Fido;
using SyleLioClassLib;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Models;
using System;

namespace VelraVio.server.ApiActions
{
    public class UpdateFIDODeviceName : ApiAction, IApiAction
    {

        /// <summary>
        /// Matches the request type against UPDATE_FIDO_DEVICE_NAME without regard to case.
        /// </summary>
        public bool Applies(string type)
        {
            return type.Equals(server_response.UPDATE_FIDO_DEVICE_NAME, StringComparison.OrdinalIgnoreCase);
        }

        public object Execute(dynamic json, string username, spCommonPage sp, TablePartner partner, bool trace, string serverAppId)
        {
            object responseObj;
            int deviceId = 0;

            if (json["deviceId"] != null)
            {
                // A failed parse leaves deviceId at 0, so a value such as "abc" is rejected by the
                // zero check below with the same message as a missing field.
                _ = int.TryParse(json["deviceId"].ToString(), out deviceId);
            }
            else
            {
                responseObj = FormatError(server_response.UPDATE_FIDO_DEVICE_NAME, "deviceId is missing in request", AuditResultCode.DiagnosticTrace, trace);
                return responseObj;
            }

            // A deviceId of 0 is treated as absent, whether it was sent as 0 or could not be
            // parsed.
            if (deviceId == 0)
            {
                responseObj = FormatError(server_response.UPDATE_FIDO_DEVICE_NAME, "deviceId is missing in request", AuditResultCode.DiagnosticTrace, trace);
                return responseObj;
            }

            // A missing userDefinedName is not an error; an empty string is sent on instead.
            string userDefinedName = string.Empty;
            if (json["userDefinedName"] != null)
            {
                userDefinedName = json["userDefinedName"].ToString();
            }

            IpAddressData ipAddressData = sp.GetIpAddressData();

            var ipData = ipAddressData.ToString();

            try
            {
                string apiRequestData = json.ToString();

                WriteTraceRequestJson(username, apiRequestData, ipData, partner);

                Connection dc = new Connection();
                try
                {
                    // If Connect(false) returns false, the else branch reports dc.GetLastError()
                    // as a diagnostic error.
                    if (dc.Connect(false))
                    {
                        dc.OpenConnection();

                        AuthServerApi authServerApi = new AuthServerApi
                        {
                            ApiRequestData = FormatJson(apiRequestData),
                            IpAddressData = ipAddressData
                        };
                        var tableAppInstanceLogin = authServerApi.IsApiRequestAuthorized(dc, partner.AuthServerLoginName, partner.AuthServerLoginPassword, ApiPermissionsEnum.SecurityProviderApi | ApiPermissionsEnum.UserDataApi | ApiPermissionsEnum.FidoDataApi, AuditAction.UpdateDeviceUserDefinedName);
                        // A null login means the request was refused. The response is built from
                        // the ErrorMsg and ErrorCode left on authServerApi. This branch returns
                        // before the final response trace, but the finally block still closes the
                        // connection.
                        if (tableAppInstanceLogin == null)
                        {
                            WriteTraceResponseJson(username, string.Format("Api Error={0} Code={1}", authServerApi.ErrorMsg, authServerApi.ErrorCode), ipData, partner);
                            responseObj = FormatError(server_response.UPDATE_FIDO_DEVICE_NAME, authServerApi.ErrorMsg, AuditResultCode.Find(authServerApi.ErrorCode.Code), trace);
                            return responseObj;
                        }

                        bool success = authServerApi.UpdateFIDODeviceUserDefinedName(tableAppInstanceLogin.Id, 0, deviceId, userDefinedName);
                        // On failure, ErrorMsg and ErrorCode on authServerApi hold the reason,
                        // which is traced here and reused for the error response below.
                        if (!success)
                        {
                            WriteTraceResponseJson(username, string.Format("Api Error={0} Code={1}", authServerApi.ErrorMsg, authServerApi.ErrorCode), ipData, partner);
                        }

                        responseObj = success ? new server_response(server_response.UPDATE_FIDO_DEVICE_NAME) : FormatError(server_response.UPDATE_FIDO_DEVICE_NAME, authServerApi.ErrorMsg, AuditResultCode.Find(authServerApi.ErrorCode.Code), trace);
                    }
                    else
                    {
                        WriteTraceResponseJson(username, "Error: " + dc.GetLastError(), ipData, partner);
                        responseObj = FormatError(server_response.UPDATE_FIDO_DEVICE_NAME, dc.GetLastError(), AuditResultCode.DiagnosticTrace, trace);
                    }
                }
                catch (Exception e)
                {
                    WriteTraceResponseJson(username, "Error: " + e.Message, ipData, partner);
                    responseObj = FormatError(server_response.UPDATE_FIDO_DEVICE_NAME, e.Message, AuditResultCode.DiagnosticTrace, trace);
                }
                finally
                {
                    // Runs on success, on the early return for an unauthorized request and on
                    // exceptions, so the connection is closed on every path past its creation.
                    dc.CloseConnection();
                }
            }
            catch (Exception e)
            {
                WriteTraceResponseJson(username, "Error: " + e.Message, ipData, partner);
                responseObj = FormatError(server_response.UPDATE_FIDO_DEVICE_NAME, e.Message, AuditResultCode.DiagnosticTrace, trace);
            }

            // Both the success response and error objects are serialized through JToken so that
            // the exact returned object is traced.
            WriteTraceResponseJson(username, "" + (JObject)JToken.FromObject(responseObj), ipData, partner);
            return responseObj;
        }
    }
}

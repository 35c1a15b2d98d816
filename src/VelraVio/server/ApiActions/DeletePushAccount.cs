/*
 * Handles an API request that removes a push-notification device registration. Execute reads a
 * device identifier (deviceId, falling back to tokenId) and a provisionToken from the request
 * JSON, and rejects the request at once if either is absent. It then opens a database connection,
 * looks up the partner from the device id when the supplied partner lacks auth-server credentials,
 * checks mobile API authorization, and asks AuthServerApi to delete the registration. Errors are
 * traced through the inherited trace writers and returned as formatted error objects. Results that
 * reach the end of Execute also have their serialized form traced.
 */
using System;
using System.Linq;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using SyleLioClassLib;
using SyleLioClassLib.Database;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Models;
using SyleLioClassLib.Enums;
using VelraVio.Fido;
namespace VelraVio.server.ApiActions
{
    public class DeletePushAccount : ApiAction, IApiAction
    {
        /// <summary>
        /// Compares with string.Equals, so only an exact, case-sensitive match of the
        /// DELETE_PUSH_USER_DEVICE type selects this action.
        /// </summary>
        public bool Applies(string type)
        {
            return type.Equals(server_response.DELETE_PUSH_USER_DEVICE);
        }

        public object Execute(dynamic json, string username, spCommonPage sp, TablePartner partner, bool trace, string serverAppId)
        {
            string apiKey;
            string deviceId;

            IpAddressData ipAddressData = sp.GetIpAddressData();
            string ipAddress = ipAddressData.ToString();
            
            // deviceId wins when both keys are present; tokenId is read only when the deviceId key
            // is absent.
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
                var error = FormatError(server_response.DELETE_PUSH_USER_DEVICE, "deviceId/tokenId is missing in request", SyleLioClassLib.Constants.AuditResultCode.DiagnosticTrace, trace);
                WriteTraceRequestError(username, server_response.DELETE_PUSH_USER_DEVICE + ": deviceId/tokenId is missing in request", ipAddress, partner);
                return error;
            }

            if (json["provisionToken"] != null)
            {
                // The provisionToken is the apiKey later passed with the device id to
                // DeleteMobilePushNotification.
                apiKey = json["provisionToken"].ToString();
            }
            else
            {
                var error = FormatError(server_response.DELETE_PUSH_USER_DEVICE, "provisionToken is missing in request", SyleLioClassLib.Constants.AuditResultCode.DiagnosticTrace, trace);
                WriteTraceRequestError(username, server_response.DELETE_PUSH_USER_DEVICE + ": Bad Request - No provisionToken", ipAddress, partner);
                return error;
            }

            object result;
            try
            {
                string rawRequest = json.ToString();
                WriteTraceRequestJson(username, rawRequest, ipAddress, partner);

                var dbConnection = new Connection();
                // The inner try pairs with the finally below, so CloseConnection runs after a
                // failed Connect, an exception, or the early return on failed authorization.
                try
                {
                    if (dbConnection.Connect(false))
                    {
                        dbConnection.OpenConnection();

                        var authServerApi = new AuthServerApi();
                        authServerApi.ApiRequestData = FormatJson(rawRequest);
                        authServerApi.IpAddressData = ipAddressData;

                        // If we did not already get partner, get it from the device id
                        if (partner.AuthServerLoginName.IsNullOrEmpty() || partner.AuthServerLoginPassword.IsNullOrEmpty())
                        {
                            // Reassigning partner means the authorization check and every later
                            // trace use the partner found from the device id.
                            partner = authServerApi.GetPartner(dbConnection, deviceId);
                        }

                        // Authorize the App/APIKey to make request
                        var isApiRequestAuthorized = authServerApi.IsApiRequestAuthorizedForMobile(dbConnection, partner.Id, ApiPermissionsEnum.AuthorizeResponse, SyleLioClassLib.Constants.AuditAction.AuthVerifyPushLogin);
                        // A null result means the request is not authorized. The return inside the
                        // try still closes the connection, but it skips the response trace at the
                        // end of Execute.
                        if (isApiRequestAuthorized == null)
                        {
                            WriteTraceRequestError(username, string.Format("{0}: Api Error={1} Code={2}", server_response.DELETE_PUSH_USER_DEVICE, authServerApi.ErrorMsg, authServerApi.ErrorCode), ipAddress, partner);
                            return FormatError(server_response.DELETE_PUSH_USER_DEVICE, authServerApi.ErrorMsg, SyleLioClassLib.Constants.AuditResultCode.Find(authServerApi.ErrorCode.Code), trace);
                        }

                        var response = authServerApi.DeleteMobilePushNotification(dbConnection, deviceId, apiKey);
                        if (!response)
                        {
                            WriteTraceRequestError(username, string.Format("{0}: Api Error={1} Code={2}", server_response.DELETE_PUSH_USER_DEVICE, authServerApi.ErrorMsg, authServerApi.ErrorCode), ipAddress, partner);
                        }

                        // Success yields a plain server_response for the request type. Failure
                        // turns the API's error code into an audit result code with
                        // AuditResultCode.Find.
                        result = response ? new server_response(server_response.DELETE_PUSH_USER_DEVICE) : FormatError(server_response.DELETE_PUSH_USER_DEVICE, authServerApi.ErrorMsg, SyleLioClassLib.Constants.AuditResultCode.Find(authServerApi.ErrorCode.Code), trace);

                    }
                    else
                    {
                        // Connect returning false is not an exception, so the connection's last
                        // error is both traced and returned to the caller.
                        WriteTraceRequestError(username, server_response.DELETE_PUSH_USER_DEVICE + ": Error: " + dbConnection.GetLastError(), ipAddress, partner);
                        result = FormatError(server_response.DELETE_PUSH_USER_DEVICE, dbConnection.GetLastError(), SyleLioClassLib.Constants.AuditResultCode.DiagnosticTrace, trace);
                    }
                }
                catch (Exception ex)
                {
                    WriteTraceRequestError(username, server_response.DELETE_PUSH_USER_DEVICE + ": Error: " + ex.Message, ipAddress, partner);
                    result = FormatError(server_response.DELETE_PUSH_USER_DEVICE, ex.Message, SyleLioClassLib.Constants.AuditResultCode.DiagnosticTrace, trace);
                }
                finally
                {
                    dbConnection.CloseConnection();
                }
            }
            catch (Exception ex)
            {
                WriteTraceRequestError(username, server_response.DELETE_PUSH_USER_DEVICE + ": Error: " + ex.Message, ipAddress, partner);
                result = FormatError(server_response.DELETE_PUSH_USER_DEVICE, ex.Message, SyleLioClassLib.Constants.AuditResultCode.DiagnosticTrace, trace);
            }

            // The result is serialized here only for the response trace; the object itself is what
            // Execute returns.
            var response_json = JObject.FromObject(result).ToString();
            WriteTraceResponseJson(username, response_json, ipAddress, partner);

            return result;
        }
    }
}

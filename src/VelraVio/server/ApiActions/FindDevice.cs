/*
 * Handles the find-device API action, which looks up one device by its printed serial number (psn)
 * or, failing that, by tokenID, and returns the device's type, OTP settings, status, assigned user
 * and activation status, or a formatted error. Execute reads the identifier from the dynamic JSON
 * and logs the request. It then opens a database Connection and has AuthServerApi authorize the
 * partner's credentials for the FindDevice permission before any lookup. Paths that fall through
 * to the end log the response JSON, and the connection is closed in a finally block whether a path
 * returns early, throws or completes.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Web;
using VelraVio.server.Models;
using VelraVio.Fido;
using SyleLioClassLib.Database;
using SyleLioClassLib.Extensions;
using SyleLioClassLib;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Models;

namespace VelraVio.server.ApiActions
{
    /// <summary>
    /// json string - action="FindDevice" with psn, or tokenID when psn is null or empty
    /// </summary>

    public class FindDevice : ApiAction, IApiAction
    {
        /// <summary>
        /// Matching uses ordinal comparison ignoring case, so any casing of the FIND_DEVICE action
        /// name selects this handler.
        /// </summary>
        public bool Applies(string type)
        {
            return type.Equals(server_response.FIND_DEVICE, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// result is dynamic because it holds either a FindDeviceExtendedResponse or whatever
        /// FormatError builds, and both are returned and serialized the same way.
        /// </summary>
        public object Execute(dynamic json, string username, spCommonPage sp, TablePartner partner, bool trace, string serverAppId)
        {
            dynamic result;

            string psn = string.Empty;
            string tokenID = string.Empty;

            // The IP data is fetched once. The object goes to the API client, and its string form
            // goes to every trace call.
            IpAddressData ipAddressData = sp.GetIpAddressData();
            string szIpAddressData = ipAddressData.ToString();

            if (json["psn"] != null)
                psn = json["psn"].ToString();

            // tokenID is read only when psn is empty, so psn wins when both are sent:
            // {"psn":"A1","tokenID":"T9"} leads to a psn lookup with tokenID left empty.
            if (string.IsNullOrEmpty(psn) && json["tokenID"] != null)
                tokenID = json["tokenID"].ToString();

            // This check returns before any trace is written or a connection is made, so a request
            // without either identifier leaves no request or response trace.
            if (string.IsNullOrEmpty(psn) && string.IsNullOrEmpty(tokenID))
            {
                result = FormatError(server_response.FIND_DEVICE, "psn and tokenID are both missing in the request", AuditResultCode.DiagnosticTrace, trace);
                return result;
            }

            try
            {
                string request_json = json.ToString();

                // An empty or null username is logged as the literal text "null".
                WriteTraceRequestJson(string.IsNullOrEmpty(username) ? "null" : username, request_json, szIpAddressData, partner);

                var c = new Connection();

                try
                {
                    // When Connect fails, the else branch below reports c.GetLastError() instead
                    // of an API error.
                    if (c.Connect(false))
                    {
                        c.OpenConnection();
                        AuthServerApi deviceApiClient = new AuthServerApi();
                        deviceApiClient.ApiRequestData = FormatJson(request_json);
                        deviceApiClient.IpAddressData = ipAddressData;

                        // A null result means authorization failed, and the client's ErrorMsg and
                        // ErrorCode describe why. Only the tokenID lookup uses the returned
                        // partner; the psn lookup passes the login credentials again.
                        var apiPartner = deviceApiClient.IsApiRequestAuthorized(c, partner.AuthServerLoginName,
                                                                  partner.AuthServerLoginPassword,
                                                                  SyleLioClassLib.Enums.ApiPermissionsEnum.FindDevice,
                                                                  AuditAction.FindDevice);

                        if (apiPartner == null)
                        {
                            WriteTraceRequestError(username, $"{server_response.FIND_DEVICE}: Api Error={deviceApiClient.ErrorMsg} Code={deviceApiClient.ErrorCode}", szIpAddressData, partner);

                            // The client's numeric error code is mapped to an audit result code,
                            // unlike the connection and exception errors, which use
                            // DiagnosticTrace.
                            result = FormatError(server_response.FIND_DEVICE, deviceApiClient.ErrorMsg, AuditResultCode.Find(deviceApiClient.ErrorCode.Code), trace);
                            return result;
                        }

                        TableDevice apiDevice;

                        // A non-empty tokenID implies psn was empty, so this branch is the tokenID
                        // lookup.
                        if (!tokenID.IsNullOrEmpty())
                        {
                            apiDevice = deviceApiClient.FindDeviceByUniqueId(c, apiPartner, tokenID);

                            if (apiDevice != null)
                            {
                                // A tokenID lookup needs an assigned, existing user. An unassigned
                                // device and a missing user both get the same "Invalid TokenID"
                                // error.
                                if (apiDevice.AssignedPartnerUserId.HasValue)
                                {
                                    InterfacePartnerUser partnerUserData = new InterfacePartnerUser();

                                    TablePartnerUser user = partnerUserData.GetPartnerUser(c, apiDevice.AssignedPartnerUserId.Value);

                                    if(user != null)
                                    {
                                        // Because assignment was checked above, the assigned flag
                                        // here is always 1 and the user id is the real one. A null
                                        // Status becomes 0.
                                        result = new FindDeviceExtendedResponse(apiDevice.DeviceType, apiDevice.OTPType, apiDevice.OTPLength,
                                             apiDevice.AssignedPartnerUserId.HasValue ? (short)1 : (short)0, apiDevice.Status ?? 0, apiDevice.AssignedPartnerUserId ?? -1,
                                             user.LoginName,
                                             user.Email,
                                             apiDevice.UniqueIdentifier,
                                             apiDevice.PrintedSerialNumber,
                                             apiDevice.TokenAlias,
                                             GetActivationStatus(apiDevice),
                                             server_response.FIND_DEVICE);
                                    }
                                    else
                                    {
                                        result = FormatError(server_response.FIND_DEVICE, "Invalid TokenID", AuditResultCode.DiagnosticTrace, trace);
                                    }

                                }
                                else
                                {
                                    result = FormatError(server_response.FIND_DEVICE, "Invalid TokenID", AuditResultCode.DiagnosticTrace, trace);
                                }
                            }
                            else
                            {
                                // A missing device on this path reports the connection's last
                                // error, not the API client's message.
                                WriteTraceRequestError(username, server_response.FIND_DEVICE + ": Error: " + c.GetLastError(), szIpAddressData, partner);
                                result = FormatError(server_response.FIND_DEVICE, c.GetLastError(), AuditResultCode.DiagnosticTrace, trace);
                            }
                        }
                        else
                        {
                            apiDevice = deviceApiClient.GetDeviceInfo(c, partner.AuthServerLoginName, partner.AuthServerLoginPassword, psn);

                            if (apiDevice != null)
                            {

                                InterfacePartnerUser partnerUserData = new InterfacePartnerUser();

                                string loginName = string.Empty;
                                string email = string.Empty;

                                // The user is fetched only for an assigned device, and unlike the
                                // tokenID path, a missing user is not an error here.
                                TablePartnerUser user = apiDevice.AssignedPartnerUserId.HasValue ? partnerUserData.GetPartnerUser(c, apiDevice.AssignedPartnerUserId.Value) : null;

                                if(user != null)
                                {
                                    loginName = user.LoginName;
                                    email = user.Email;
                                }

                                // An unassigned device still succeeds: for example, a null
                                // AssignedPartnerUserId gives assigned flag 0, user id -1, and
                                // empty login name and email.
                                result = new FindDeviceExtendedResponse(apiDevice.DeviceType, apiDevice.OTPType, apiDevice.OTPLength,
                                              apiDevice.AssignedPartnerUserId.HasValue ? (short)1 : (short)0, apiDevice.Status ?? 0, apiDevice.AssignedPartnerUserId ?? -1,
                                              loginName,
                                              email,
                                              apiDevice.UniqueIdentifier,
                                              apiDevice.PrintedSerialNumber,
                                              apiDevice.TokenAlias,
                                              GetActivationStatus(apiDevice),
                                              server_response.FIND_DEVICE);
                            }
                            else
                            {
                                // GetDeviceInfo returning null is reported with the client's error
                                // message and mapped code, the same way as an authorization
                                // failure.
                                WriteTraceRequestError(username, $"{server_response.FIND_DEVICE}: Api Error={deviceApiClient.ErrorMsg} Code={deviceApiClient.ErrorCode}", szIpAddressData, partner);
                                result = FormatError(server_response.FIND_DEVICE, deviceApiClient.ErrorMsg, AuditResultCode.Find(deviceApiClient.ErrorCode.Code), trace);
                            }

                        }


                    }
                    else
                    {
                        WriteTraceRequestError(username, server_response.FIND_DEVICE + ": Error: " + c.GetLastError(), szIpAddressData, partner);
                        result = FormatError(server_response.FIND_DEVICE, c.GetLastError(), AuditResultCode.DiagnosticTrace, trace);
                    }

                }
                catch (Exception ex)
                {
                    // This catch covers failures after the Connection object exists, so the error
                    // still becomes a formatted response and the finally block still closes the
                    // connection.
                    WriteTraceRequestError(username, server_response.FIND_DEVICE + ": Error: " + ex.Message, szIpAddressData, partner);
                    result = FormatError(server_response.FIND_DEVICE, ex.Message, AuditResultCode.DiagnosticTrace, trace);
                }
                finally
                {
                    c.CloseConnection();
                }

            }
            catch (Exception ex)
            {
                // The outer catch covers failures before the connection block, such as serializing
                // the request, writing the trace or constructing the Connection.
                WriteTraceRequestError(username, server_response.FIND_DEVICE + ": Error: " + ex.Message, szIpAddressData, partner);
                result = FormatError(server_response.FIND_DEVICE, ex.Message, AuditResultCode.DiagnosticTrace, trace);
            }

            // JObject.FromObject serializes whichever result was built, so success and error
            // responses are logged in the same form.
            WriteTraceResponseJson(string.IsNullOrEmpty(username) ? "null" : username, JObject.FromObject(result).ToString(), szIpAddressData, partner);

            return result;
        }
    }
}

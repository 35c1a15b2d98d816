/*
 * Handles a send-device-activation API request by checking the JSON for a username and psn,
 * choosing SMS or email delivery, then opening a database connection, confirming the partner's
 * credentials carry device-control permission, and asking AuthServerApi to send the activation.
 * Each failure becomes a FormatError result rather than an exception reaching the caller. The
 * request JSON is traced before connecting, and the response is traced only on paths that reach
 * the end, so validation and authorization failures return without a response trace.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VelraVio.Fido;
using SyleLioClassLib;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Extensions;
using System;

namespace VelraVio.server.ApiActions
{
    public class SendDeviceActivation : ApiAction, IApiAction
    {
        public bool Applies(string type)
        {
            // The type is compared with ordinal case-insensitive rules, so
            // "send_device_activation" in any casing matches; a null type would throw here.
            return type.Equals(server_response.SEND_DEVICE_ACTIVATION, StringComparison.OrdinalIgnoreCase);
        }

        public object Execute(dynamic json, string username, spCommonPage sp, TablePartner partner, bool trace, string serverAppId)
        {
            object result;
            // SMS is the default and stays chosen when deliveryMethod is absent or unrecognised,
            // so "fax" still sends by SMS.
            SendDeviceActivationMethodsEnum activationMethod = SendDeviceActivationMethodsEnum.Sms;
            string serverEndpoint = string.Empty;
            // The username is resolved before any check, so an empty result from GetUsername is
            // rejected just below.
            username = GetUsername(json, username);
            var ipAddress = sp.GetIpAddressData();
            // This string form of the client address is reused in every trace entry of this
            // request.
            var jsonClientIpAddress = ipAddress.ToString();

            if (username.IsNullOrEmpty())
            {
                result = FormatError(server_response.SEND_DEVICE_ACTIVATION, "user name is missing in request",
                    AuditResultCode.DiagnosticTrace, trace);
                WriteTraceRequestError(username,
                    server_response.SEND_DEVICE_ACTIVATION + ": Bad Request - No Username", jsonClientIpAddress, partner);
                return result;
            }

            string psn = string.Empty;
            string templateName = null;

            // A missing psn key leaves psn empty, so the check below rejects both an absent and a
            // blank psn.
            if (json["psn"] != null) psn = json["psn"].ToString();

            // When absent, templateName stays null and is passed through unchanged to
            // SendDeviceActivation.
            if (json["templateName"] != null) templateName = json["templateName"].ToString();

            if (psn.IsNullOrEmpty())
            {
                result = FormatError(server_response.SEND_DEVICE_ACTIVATION, "psn - is missing in request",
                    AuditResultCode.DiagnosticTrace, trace);
                WriteTraceRequestError(username, server_response.SEND_DEVICE_ACTIVATION + ": Bad Request - No psn",
                    jsonClientIpAddress, partner);
                return result;
            }

            // An absent serverEndpoint is sent on as an empty string.
            if (json["serverEndpoint"] != null) serverEndpoint = json["serverEndpoint"].ToString();

            if (json["deliveryMethod"] != null)
            {
                // Lowering plus the case-insensitive comparisons means "SMS", "s", "Email" and "E"
                // are all accepted.
                string deliveryMethod = json["deliveryMethod"].ToString().ToLower();

                try
                {
                    if (deliveryMethod.Equals("sms", StringComparison.OrdinalIgnoreCase) ||
                        deliveryMethod.Equals("s", StringComparison.OrdinalIgnoreCase))
                        activationMethod = SendDeviceActivationMethodsEnum.Sms;
                    else if (deliveryMethod.Equals("email", StringComparison.OrdinalIgnoreCase) ||
                             deliveryMethod.Equals("e", StringComparison.OrdinalIgnoreCase))
                        activationMethod = SendDeviceActivationMethodsEnum.Email;
                }
                catch (Exception)
                {
                    result = FormatError(server_response.SEND_DEVICE_ACTIVATION,
                        "deliveryMethod " + deliveryMethod + " IS INVALID", AuditResultCode.DiagnosticTrace, trace);
                    return result;
                }
            }

            try
            {
                string jsonStr = json.ToString();
                // The request is traced before connecting, so it is recorded even when the
                // connection fails.
                WriteTraceRequestJson(username, jsonStr, jsonClientIpAddress, partner);

                Connection connection = new Connection();
                try
                {
                    // When Connect returns false, the else branch reports the connection's last
                    // error instead.
                    if (connection.Connect(false))
                    {
                        connection.OpenConnection();

                        var fidoApi = new AuthServerApi {ApiRequestData = FormatJson(jsonStr), IpAddressData = ipAddress};

                        // A null result means the partner's login failed or lacks DEVICE_CONTROL
                        // permission, and the reason is read from fidoApi's ErrorMsg and
                        // ErrorCode.
                        var apiLoginPartner = fidoApi.IsApiRequestAuthorized(connection, partner.AuthServerLoginName,
                            partner.AuthServerLoginPassword, ApiPermissionsEnum.DEVICE_CONTROL,
                            AuditAction.SendDeviceActivation);
                        if (apiLoginPartner == null)
                        {
                            WriteTraceRequestError(username,
                                string.Format("{0}: Api Error={1} Code={2}", server_response.SEND_DEVICE_ACTIVATION,
                                    fidoApi.ErrorMsg, fidoApi.ErrorCode), jsonClientIpAddress, partner);
                            result = FormatError(server_response.SEND_DEVICE_ACTIVATION, fidoApi.ErrorMsg,
                                AuditResultCode.Find(fidoApi.ErrorCode.Code), trace);
                            // Returning here still runs the finally block that closes the
                            // connection, but skips the response trace at the end.
                            return result;
                        }

                        // The username is translated through GetRealUserName on the open
                        // connection, and the boolean outcome picks an error, with its code mapped
                        // by AuditResultCode.Find, or a good response.
                        result = !fidoApi.SendDeviceActivation(connection, apiLoginPartner,
                            GetRealUserName(connection, username), psn, serverEndpoint, activationMethod, templateName)
                            ? FormatError(server_response.SEND_DEVICE_ACTIVATION, fidoApi.ErrorMsg,
                                AuditResultCode.Find(fidoApi.ErrorCode.Code), trace)
                            : FormatGoodResponse(server_response.SEND_DEVICE_ACTIVATION);
                    }
                    else
                    {
                        WriteTraceRequestError(username,
                            server_response.SEND_DEVICE_ACTIVATION + ": Error: " + connection.GetLastError(),
                            jsonClientIpAddress, partner);
                        result = FormatError(server_response.SEND_DEVICE_ACTIVATION, connection.GetLastError(),
                            AuditResultCode.DiagnosticTrace, trace);
                    }
                }
                catch (Exception ex)
                {
                    WriteTraceRequestError(username,
                        server_response.SEND_DEVICE_ACTIVATION + ": Error: " + ex.Message, jsonClientIpAddress,
                        partner);
                    result = FormatError(server_response.SEND_DEVICE_ACTIVATION, ex.Message,
                        AuditResultCode.DiagnosticTrace, trace);
                }
                finally
                {
                    // The connection is closed whether the inner block returns, completes, or
                    // catches an exception.
                    connection.CloseConnection();
                }
            }
            catch (Exception ex)
            {
                // The outer handler catches exceptions raised before the inner try, such as from
                // serialising the request, tracing it, or constructing the Connection.
                WriteTraceRequestError(username, server_response.SEND_DEVICE_ACTIVATION + ": Error: " + ex.Message,
                    jsonClientIpAddress, partner);
                result = FormatError(server_response.SEND_DEVICE_ACTIVATION, ex.Message,
                    AuditResultCode.DiagnosticTrace, trace);
            }

            // The result object is serialised with JToken.FromObject so the traced response
            // matches what is returned.
            WriteTraceResponseJson(username, JToken.FromObject(result).ToString(), jsonClientIpAddress, partner);

            return result;
        }
    }
}

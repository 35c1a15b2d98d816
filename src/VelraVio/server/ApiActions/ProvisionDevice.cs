/*
 * Handles a provision-device API request. It reads the device identifier and optional fields from
 * the dynamic JSON, logs a masked copy of the request, opens a database connection and passes
 * everything to AuthServerApi.ProvisionDevice. The returned device and its mobile-usage flags
 * select one of three response types, and failures become FormatError results. Paths that get past
 * the identifier check end by tracing the response and returning it, and the connection is closed
 * in a finally block whether or not provisioning succeeded.
 */
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System;
using VelraVio.server.Models;
using SyleLioClassLib;
using SyleLioClassLib.Database;
using SyleLioClassLib.Constants;
using VelraVio.Fido;

namespace VelraVio.server.ApiActions
{
    public class ProvisionDevice : ApiAction, IApiAction
    {
        /// <summary>
        /// Uses an ordinal, case-sensitive comparison against the PROVISION_DEVICE constant; a null
        /// type throws rather than returning false.
        /// </summary>
        public Boolean Applies(String type)
        {
            return type.Equals(VelraVio.Fido.server_response.PROVISION_DEVICE);
        }

        public object Execute(dynamic json, String username, spCommonPage sp, SyleLioClassLib.Database.TablePartner partner, Boolean trace, String serverAppId)
        {
            // Holds whichever result is returned, including the success responses, not only
            // errors.
            Object errorResponse;
            String deviceId;
            String rkDomain = string.Empty;
            String token = string.Empty;
            String username2 = string.Empty;
            String notificationPushToken = null;
            String devicePlatform = string.Empty;
            String deviceName = string.Empty;
            int pushType = 0;

            username = GetUsername(json, username);

            var clientIpAddressData = sp.GetIpAddressData();

            String requestIpAddress = clientIpAddressData.ToString();

            if (json["pw"] != null)
            {
                username2 = json["pw"].ToString();
            }

            // deviceId wins when both keys are present and tokenId is only a fallback, so
            // {"tokenId":"t1"} gives deviceId "t1".
            if (json["deviceId"] != null)
            {
                deviceId = (json["deviceId"]).ToString();
            }
            else if (json["tokenId"] != null)
            {
                deviceId = (json["tokenId"]).ToString();
            }
            else
            {
                // When both keys are missing, the method returns at once, before the request JSON
                // or any response is traced.
                errorResponse = FormatError(VelraVio.Fido.server_response.PROVISION_DEVICE, "deviceId/tokenId is missing in request", SyleLioClassLib.Constants.AuditResultCode.DiagnosticTrace, trace);
                WriteTraceRequestError(username, VelraVio.Fido.server_response.PROVISION_DEVICE + ": Bad Request - deviceId/tokenId missing", requestIpAddress, partner);
                return errorResponse;
            }

            if (json["token"] != null)
            {
                token = (json["token"]).ToString();
            }

            if (json["apnsTopic"] != null)
            {
                notificationPushToken = (json["apnsTopic"]).ToString();
            }

            if (json["pushType"] != null)
            {
                pushType = (int)(json["pushType"]);
            }

            if (json["deviceName"] != null)
            {
                deviceName = (json["deviceName"]).ToString();
            }

            if (json["relyingParty"] != null)
            {
                rkDomain = (json["relyingParty"]).ToString();
            }

            // attempt to provision a device given [userId + deviceToken]
            try
            {
                String requestJson = json.ToString();
                // The request is logged only after masking, so top-level pw and token values are
                // replaced before they reach this trace.
                WriteTraceRequestJson(username, MaskRequestJson(requestJson), requestIpAddress, partner);

                Connection Connection = new Connection();
                try
                {
                    // A false result from Connect throws nothing. The text from GetLastError is
                    // traced and returned instead, and the finally block still calls
                    // CloseConnection.
                    if (Connection.Connect(false))
                    {
                        Connection.OpenConnection();

                        var response = new SyleLioClassLib.AuthServerApi()
                        {
                            ApiRequestData = FormatJson(requestJson),
                            IpAddressData = clientIpAddressData
                        };

                        var device = response.ProvisionDevice(Connection,
                            username,
                            username2,
                            deviceId,
                            devicePlatform,
                            true,
                            token,
                            notificationPushToken,
                            pushType,
                            deviceName,
                            rkDomain,
                            out SyleLioClassLib.AuthServerApi.ProvisionMobile provisionMobile
                            );


                        // A null device means the library rejected the request. Its ErrorCode is
                        // mapped through AuditResultCode.Find, so the error carries that code
                        // instead of DiagnosticTrace.
                        if (device == null)
                        {
                            errorResponse = FormatError(VelraVio.Fido.server_response.PROVISION_DEVICE, response.ErrorMsg, SyleLioClassLib.Constants.AuditResultCode.Find(response.ErrorCode.Code), trace);
                        }
                        else if (provisionMobile.MobileUsage.IsPushOnly())
                        {
                            errorResponse = new ProvisionPushDeviceResponse(device, provisionMobile, VelraVio.Fido.server_response.PROVISION_DEVICE);
                        }
                        else if (provisionMobile.MobileUsage.IsOathOnly())
                        {
                            errorResponse = new ProvisionOathDeviceResponse(device, VelraVio.Fido.server_response.PROVISION_DEVICE);
                        }
                        else
                        {
                            errorResponse = new ProvisionDeviceResponse(device, provisionMobile, VelraVio.Fido.server_response.PROVISION_DEVICE);
                        }
                    }
                    else
                    {
                        WriteTraceRequestError(username, VelraVio.Fido.server_response.PROVISION_DEVICE + ": Error: " + Connection.GetLastError(), requestIpAddress, partner);
                        errorResponse = FormatError(VelraVio.Fido.server_response.PROVISION_DEVICE, Connection.GetLastError(), SyleLioClassLib.Constants.AuditResultCode.DiagnosticTrace, trace);
                    }
                }
                catch (Exception ex)
                {
                    WriteTraceRequestError(username, VelraVio.Fido.server_response.PROVISION_DEVICE + ": Error: " + ex.Message, requestIpAddress, partner);
                    errorResponse = FormatError(VelraVio.Fido.server_response.PROVISION_DEVICE, ex.Message, SyleLioClassLib.Constants.AuditResultCode.DiagnosticTrace, trace);
                }
                finally
                {
                    // Runs after success, after a false Connect and after the inner catch.
                    Connection.CloseConnection();
                }
            }
            catch (Exception ex)
            {
                WriteTraceRequestError(username, VelraVio.Fido.server_response.PROVISION_DEVICE + ": Error: " + ex.Message, requestIpAddress, partner);
                errorResponse = FormatError(VelraVio.Fido.server_response.PROVISION_DEVICE, ex.Message, SyleLioClassLib.Constants.AuditResultCode.DiagnosticTrace, trace);
            }

            // Sits outside both try blocks, so an error while serializing or tracing the response
            // propagates to the caller.
            WriteTraceResponseJson(username, JToken.FromObject(errorResponse).ToString(), requestIpAddress, partner);
            return errorResponse;
        }

        /// <summary>
        /// Replaces top-level pw and token values with asterisks for logging. For example,
        /// {"pw":"a","deviceId":"d"} becomes {"pw":"********","deviceId":"d"}, and absent keys are
        /// not added. Input that parses to an array or a scalar comes back unchanged.
        /// </summary>
        private static String MaskRequestJson(String requestJson)
        {
            try
            {
                var parsed = JToken.Parse(requestJson) as JObject;
                if (parsed == null)
                {
                    return requestJson;
                }
                foreach (var name in new[] { "pw", "token" })
                {
                    if (parsed[name] != null)
                    {
                        parsed[name] = "********";
                    }
                }
                return parsed.ToString();
            }
            catch (JsonReaderException)
            {
                // Unparseable input yields an empty string, so none of the raw text is logged.
                return string.Empty;
            }
        }
    }
}

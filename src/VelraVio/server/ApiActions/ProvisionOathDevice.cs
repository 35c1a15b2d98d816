/*
 * Provisions an OATH device for a user through the API. Applies picks out this request type.
 * Execute reads the password attributes and a device id from the JSON, then passes them to
 * AuthServerApi.ProvisionDevice over a database connection that is opened here and always closed.
 * Success gives a ProvisionOathDeviceResponse, and failures give a FormatError result. Except when
 * the device id is missing, the request JSON and the response are both written to the trace.
 */
using Newtonsoft.Json.Linq;
using SyleLioClassLib;
using System;
using static SyleLioClassLib.AuthServerApi;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;

namespace VelraVio.server.ApiActions
{
    public class ProvisionOathDevice : ApiAction, IApiAction
    {
        public bool Applies(string type)
        {
            // Case is ignored, so any casing of the constant's value selects this action.
            if (type.Equals(Fido.server_response.PROVISION_OATH_DEVICE, StringComparison.OrdinalIgnoreCase))
                return true;

            return false;
        }

        public object Execute(dynamic json, string username, spCommonPage sp, TablePartner partner, bool trace, string serverAppId)
        {
            // The name from GetUsername, not the raw parameter, is used in every trace call and in
            // the provisioning call.
            username = GetUsername(json, username);

            object response;

            SyleLioClassLib.Models.IpAddressData ipAddressData = sp.GetIpAddressData();
            string ipAddress = ipAddressData.ToString();

            // These values are never changed, so ProvisionDevice always gets an empty description,
            // template and message, a null totp and an expiry of zero.
            string attributes = string.Empty;
            string description = string.Empty;
            string totp = null;

            string deviceId;
            string auth_provider = string.Empty;

            string templateId = string.Empty;
            string message = string.Empty;
            int expireIn = 0;

            if (json["pw"] != null)
                attributes = json["pw"].ToString();

            // When both are present, deviceId wins over tokenId.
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
                response = FormatError(Fido.server_response.PROVISION_OATH_DEVICE,
                        "deviceId/tokenId is missing in request", AuditResultCode.DiagnosticTrace, trace);
                WriteTraceRequestError(username, Fido.server_response.PROVISION_OATH_DEVICE + ": Bad Request - deviceId/tokenId missing", ipAddress, partner);

                // This early return happens before the request JSON is traced or a connection is
                // created, and it skips the response trace at the end.
                return response;
            }

            try
            {
                string requestStr = json.ToString();

                WriteTraceRequestJson(username, requestStr, ipAddress, partner);

                Connection db = new Connection();

                try
                {
                    // When Connect fails, db.GetLastError() becomes both the traced error and the
                    // response message.
                    if (db.Connect(false))
                    {
                        db.OpenConnection();

                        AuthServerApi api = new AuthServerApi();
                        api.ApiRequestData = FormatJson(requestStr);
                        api.IpAddressData = ipAddressData;
                        // The ProvisionMobile output is not used by this action.
                        TableDevice device = api.ProvisionDevice(db, username, attributes, deviceId, auth_provider, false,
                            description, totp, expireIn, templateId, message, out ProvisionMobile ignoreMe);
                        // A null device means provisioning failed, and the API's message and its
                        // code, mapped through AuditResultCode.Find, form the error.
                        if (device != null)
                        {
                            response = new Models.ProvisionOathDeviceResponse(device, Fido.server_response.PROVISION_OATH_DEVICE);
                        }
                        else
                        {
                            response = FormatError(Fido.server_response.PROVISION_OATH_DEVICE, api.ErrorMsg, AuditResultCode.Find(api.ErrorCode.Code), trace);
                        }
                    }
                    else
                    {
                        WriteTraceRequestError(username, Fido.server_response.PROVISION_OATH_DEVICE + ": Error: " + db.GetLastError(), ipAddress, partner);

                        response = FormatError(Fido.server_response.PROVISION_OATH_DEVICE, db.GetLastError(), AuditResultCode.DiagnosticTrace, trace);
                    }

                }
                catch (Exception e)
                {
                    WriteTraceRequestError(username, Fido.server_response.PROVISION_OATH_DEVICE + ": Error: " + e.Message, ipAddress, partner);

                    response = FormatError(Fido.server_response.PROVISION_OATH_DEVICE, e.Message, AuditResultCode.DiagnosticTrace, trace);
                }
                finally
                {
                    // This runs even when Connect returned false or an exception was thrown, so
                    // every created connection is closed.
                    db.CloseConnection();
                }

            }
            catch (Exception ex)
            {
                WriteTraceRequestError(username, Fido.server_response.PROVISION_OATH_DEVICE + ": Error: " + ex.Message, ipAddress, partner);

                response = FormatError(Fido.server_response.PROVISION_OATH_DEVICE, ex.Message, AuditResultCode.DiagnosticTrace, trace);
            }

            // The response is converted with JToken.FromObject only for the trace, and the object
            // itself is returned.
            WriteTraceResponseJson(username, JToken.FromObject(response).ToString(), ipAddress, partner);

            return response;
        }
    }
}
